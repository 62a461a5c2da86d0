using DXFFix.Core.Dxf;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace DXFFix.Core.Explode;

/// <summary>
/// Descompone recursivamente las <c>INSERT</c> (bloques anidados, a menudo rotados) en
/// entidades absolutas que se reescriben a los tipos estándar.
/// </summary>
public static class DxfExploder
{
    private const int MaxDepth = 16;

    /// <summary>
    /// Descompone el documento y lo guarda a un archivo nuevo. Trabaja sobre un <b>clon</b> del archivo
    /// para no mutar el documento original y poder, si la escritura falla (limitación
    /// de la librería con algunas entidades, p. ej. HATCH en ciertos bloques), reintentar el guardado
    /// sin los objetos no estándar (<see cref="DxfIo.SaveResilient"/>).
    /// </summary>
    public static ExplodeResult Explode(DxfDocument doc, string outputPath)
    {
        // The clone absorbs the in-place rewrite of the entity list, so doc.File and its
        // primitives stay as loaded.
        var file = DxfIo.Clone(doc.File);
        var result = ExplodeInto(file);
        // Saving may clear the clone's OBJECTS section; the result counts are computed before that
        // and are unaffected.
        DxfIo.SaveResilient(file, outputPath);     // reintenta sin los objetos no estándar si la escritura falla
        return result;
    }

    /// <summary>Descompone <b>in situ</b> las <c>INSERT</c> de top-level en el archivo dado.</summary>
    public static ExplodeResult ExplodeInto(DxfFile file)
    {
        var blocks = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in file.Blocks)
        {
            if (!string.IsNullOrEmpty(b.Name))
            {
                blocks[b.Name!] = b;
            }
        }

        var c = new Counters();
        var top = new List<DxfEntity>();
        // ToList snapshots the entities because the collection is cleared and refilled below.
        foreach (var entity in file.Entities.ToList())
        {
            if (entity is DxfInsert insert)
            {
                Expand(insert, Transform2D.Identity, blocks, 0, top, c);
            }
            else
            {
                top.Add(entity);
            }
        }

        // Top-level order is preserved: expanded block contents take the slot of their INSERT.
        file.Entities.Clear();
        foreach (var e in top)
        {
            file.Entities.Add(e);
        }

        return c.ToResult();
    }

    private static void Expand(DxfInsert insert, Transform2D parent, IReadOnlyDictionary<string, DxfBlock> blocks,
        int depth, List<DxfEntity> top, Counters c)
    {
        // Depth 16 stops cyclic or runaway block references; an INSERT that hits the cap or names
        // a missing block is kept and counted as unresolved rather than dropped.
        if (depth >= MaxDepth || string.IsNullOrEmpty(insert.Name) || !blocks.TryGetValue(insert.Name!, out var block))
        {
            top.Add(insert);     // no resuelto: se conserva el INSERT tal cual (se reportará)
            c.Unresolved++;
            return;
        }

        // A zero scale factor would collapse the block to a line or point, so it is treated as 1.
        var sx = insert.XScaleFactor == 0 ? 1 : insert.XScaleFactor;
        var sy = insert.YScaleFactor == 0 ? 1 : insert.YScaleFactor;
        // Row and column counts of 0 mean a single placement, so both are clamped to at least 1.
        var rows = Math.Max(1, insert.RowCount);
        var cols = Math.Max(1, insert.ColumnCount);

        // Transform local → raíz: Traslación × Rotación × Escala(+reflejo) × Traslación(base ->origen).
        var local = Transform2D.Identity
            .Compose(Transform2D.Translate(insert.Location.X, insert.Location.Y))
            .Compose(Transform2D.Rotate(insert.Rotation * Math.PI / 180.0))
            .Compose(Transform2D.Scale(sx, sy))
            .Compose(Transform2D.Translate(-block.BasePoint.X, -block.BasePoint.Y));

        // Counted once per INSERT, not once per array cell.
        c.InsertsExploded++;

        for (var r = 0; r < rows; r++)
        {
            for (var col = 0; col < cols; col++)
            {
                // Array offsets are applied in the parent frame along the insert's rotated axes.
                var step = Transform2D.Rotate(insert.Rotation * Math.PI / 180.0).Apply(new Pt(col * insert.ColumnSpacing, r * insert.RowSpacing));
                var arrayPos = Transform2D.Translate(step.X, step.Y);
                var accumulated = parent.Compose(arrayPos);            // posición acumulada → se pasa al anidado
                var total = accumulated.Compose(local);                // punto de la entidad → marco raíz

                foreach (var e in block.Entities)
                {
                    if (e is DxfInsert nested)
                    {
                        // Nested inserts receive the full transform of this cell, so their own
                        // local transform is composed on top of it.
                        Expand(nested, total, blocks, depth + 1, top, c);
                        continue;
                    }

                    var copy = EntityTransformer.TryCopy(e, total);
                    if (copy != null)
                    {
                        top.Add(copy);
                        c.EntitiesTransformed++;              // (líneas/arcos/círculos/polilíneas/splines)
                    }
                    else if (IsIdentity(total))
                    {
                        top.Add(e);
                        c.MovedAsIs++;                        // sin transform: la misma entidad (hatch, textos, puntos…)
                    }
                    else
                    {
                        // Anything else that cannot be rewritten is dropped and counted; the
                        // output loses that geometry.
                        c.Skipped++;                          // solo entidades no transformables → se omiten (se reporta)
                    }
                }
            }
        }
    }

    /// <summary>True si el transform es (aprox.) identidad: sin rotación/escala ni traslación.</summary>
    private static bool IsIdentity(Transform2D t)
        => Math.Abs(t.A - 1) < 1e-9 && Math.Abs(t.D - 1) < 1e-9 && Math.Abs(t.B) < 1e-9
           && Math.Abs(t.C) < 1e-9 && Math.Abs(t.E) < 1e-9 && Math.Abs(t.F) < 1e-9;

    /// <summary>
    /// Mutable tally shared through the whole recursion so every level adds to the same counts.
    /// </summary>
    private sealed class Counters
    {
        public int InsertsExploded, EntitiesTransformed, MovedAsIs, Skipped, Unresolved;
        public ExplodeResult ToResult() => new(InsertsExploded, EntitiesTransformed, MovedAsIs, Skipped, Unresolved);
    }
}
