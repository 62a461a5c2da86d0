using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace DXFFix.Core.Dxf;

/// <summary>
/// Geometría plana de una entidad. Para contornos cerrados el inicio/fin coinciden
/// (o muy cerca) y lo indica <see cref="Closed"/>.
/// </summary>
public sealed class Primitive
{
    /// <summary>Punto donde empieza la entidad.</summary>
    public required Pt Start { get; init; }

    /// <summary>Punto donde termina la entidad.</summary>
    public required Pt End { get; init; }

    /// <summary>Indica si el contorno está cerrado.</summary>
    public required bool Closed { get; init; }

    /// <summary>Longitud total de la entidad en unidades del DXF.</summary>
    public required double Length { get; init; }

    /// <summary>Tipo de entidad que originó esta primitiva.</summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Puntos muestreados a lo largo de la entidad (aproximados). Sirven para
    /// calcular intersecciones de todos los tipos de entidad con precisión.
    /// </summary>
    public required IReadOnlyList<Pt> Samples { get; init; }

    /// <summary>Extremos de la caja envolvente de la entidad.</summary>
    public required Pt Min { get; init; }

    /// <summary>Extremos de la caja envolvente de la entidad.</summary>
    public required Pt Max { get; init; }

    /// <summary>
    /// Entidad DXF del documento a la que pertenece esta primitiva. Null si la primitiva
    /// se fabricó fuera del documento.
    /// </summary>
    public DxfEntity? Source { get; init; }
}

/// <summary>
/// Documento DXF cargado y analizado: primitivas geométricas, límites de dibujo y
/// un acceso de solo lectura al archivo original de IxMilia.Dxf.
/// </summary>
public sealed class DxfDocument
{
    /// <summary>
    /// Cap on nested block depth so cyclic block references end instead of recursing forever.
    /// </summary>
    private const int MaxInsertDepth = 16;        // tope de anidamiento de bloques (evita ciclos)

    private DxfDocument(
        DxfFile file, string path, IReadOnlyList<Primitive> primitives,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Pt>>> filledRegions,
        string rawUnits, bool isUnitless, Pt min, Pt max, bool hasBounds, int entityCount)
    {
        File = file;
        Path = path;
        Primitives = primitives;
        FilledRegions = filledRegions;
        RawUnits = rawUnits;
        IsUnitless = isUnitless;
        Min = min;
        Max = max;
        HasBounds = hasBounds;
        EntityCount = entityCount;
    }

    /// <summary>Archivo DXF original cargado por IxMilia.Dxf.</summary>
    public DxfFile File { get; }

    /// <summary>Ruta del archivo cargado; vacía si el documento se construyó en memoria.</summary>
    public string Path { get; }

    /// <summary>Todas las primitivas extraídas de las entidades soportadas.</summary>
    public IReadOnlyList<Primitive> Primitives { get; }

    /// <summary>
    /// Contornos de regiones rellenas (HATCH): cada uno es una lista de loops poligonales
    /// (con bulge resuelto).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<IReadOnlyList<Pt>>> FilledRegions { get; }

    /// <summary>Texto crudo de la variable de unidades INSUNITS del encabezado.</summary>
    public string RawUnits { get; }

    /// <summary>True si INSUNITS vale Unitless o está vacío.</summary>
    public bool IsUnitless { get; }

    /// <summary>Esquina inferior izquierda de los límites de dibujo.</summary>
    public Pt Min { get; }

    /// <summary>Esquina superior derecha de los límites de dibujo.</summary>
    public Pt Max { get; }

    /// <summary>True si la geometría ofrece límites útiles para escalar el dibujo.</summary>
    public bool HasBounds { get; }

    /// <summary>Número de entidades del archivo original.</summary>
    public int EntityCount { get; }

    /// <summary>Ancho de la caja de límites en unidades del DXF.</summary>
    public double Width => Max.X - Min.X;

    /// <summary>Alto de la caja de límites en unidades del DXF.</summary>
    public double Height => Max.Y - Min.Y;

    /// <summary>Mayor dimensión de la caja de límites en unidades del DXF.</summary>
    public double MaxDimension => Math.Max(Width, Height);

    /// <summary>Carga un archivo DXF y construye sus primitivas.</summary>
    public static DxfDocument Load(string path)
    {
        var file = DxfFile.Load(path);
        return From(file, path);
    }

    /// <summary>Construye el documento a partir de un archivo ya cargado.</summary>
    public static DxfDocument From(DxfFile file, string path)
    {
        var rawUnits = file.Header.DefaultDrawingUnits.ToString();
        // Header units are compared by the enum's text, so any other name counts as having units.
        var isUnitless = string.IsNullOrEmpty(rawUnits) || rawUnits == "Unitless";

        // Los archivos reales usan INSERT de bloques: sin expandirlos, el marco aparece abierto.
        // Se resuelven recursivamente.
        var blocks = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);
        // Names are matched case-insensitively; if two blocks differ only by case, the later one
        // wins.
        foreach (var b in file.Blocks)
        {
            if (!string.IsNullOrEmpty(b.Name))
            {
                blocks[b.Name!] = b;
            }
        }

        var primitives = new List<Primitive>();
        var regions = new List<IReadOnlyList<IReadOnlyList<Pt>>>();
        // Bounds start inverted and only become meaningful once Include has run; `hasBounds` records
        // that.
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        var hasBounds = false;

        void Include(Pt t)
        {
            hasBounds = true;
            if (t.X < minX)
            {
                minX = t.X;
            }

            if (t.Y < minY)
            {
                minY = t.Y;
            }

            if (t.X > maxX)
            {
                maxX = t.X;
            }

            if (t.Y > maxY)
            {
                maxY = t.Y;
            }
        }

        // Bounds come from sample points, so curves are measured by their sampled shape, not just
        // endpoints.
        void Emit(Primitive p)
        {
            primitives.Add(p);
            foreach (var s in p.Samples)
            {
                Include(s);
            }
        }

        void Convert(DxfEntity entity, Transform2D t, int depth)
        {
            // Any exception while converting one entity discards only that entity, including
            // everything inside a failing INSERT.
            try
            {
                if (entity is DxfInsert insert)
                {
                    Expand(insert, t, depth);
                    return;
                }

                if (entity is DxfHatch hatch)
                {
                    // Hatch boundaries count toward the drawing bounds but produce no primitives,
                    // so they never take part in duplicate detection.
                    var loops = HatchExtractor.Loops(hatch, t);    // contorno de la región rellena (con bulge)
                    if (loops.Count > 0)
                    {
                        regions.Add(loops);
                        foreach (var l in loops)
                        {
                            foreach (var p in l)
                            {
                                Include(p);
                            }
                        }
                    }

                    return;
                }

                var prim = PrimitiveFactory.Create(entity, t);
                if (prim != null)
                {
                    Emit(prim);
                }
            }
            catch
            {
                // Una entidad malformada no debe impedir cargar el resto.
            }
        }

        void Expand(DxfInsert insert, Transform2D parent, int depth)
        {
            if (depth >= MaxInsertDepth || string.IsNullOrEmpty(insert.Name) || !blocks.TryGetValue(insert.Name!, out var block))
            {
                // Unlike the exploder, an unresolved or too-deep INSERT contributes nothing here.
                return;                                    // bloque no resuelto: se omite (no rompe el resto)
            }

            var sx = insert.XScaleFactor == 0 ? 1 : insert.XScaleFactor;
            var sy = insert.YScaleFactor == 0 ? 1 : insert.YScaleFactor;
            int rows = Math.Max(1, insert.RowCount);
            int cols = Math.Max(1, insert.ColumnCount);

            // transform local → del bloque base al plano de referencia (raíz), sin la posición de array
            var local = Transform2D.Identity
                .Compose(Transform2D.Translate(insert.Location.X, insert.Location.Y))
                .Compose(Transform2D.Rotate(insert.Rotation * Math.PI / 180.0))
                .Compose(Transform2D.Scale(sx, sy))
                .Compose(Transform2D.Translate(-block.BasePoint.X, -block.BasePoint.Y));

            for (var r = 0; r < rows; r++)
            {
                for (var col = 0; col < cols; col++)
                {
                    // The array runs along the insert's rotated axes.
                    var step = Transform2D.Rotate(insert.Rotation * Math.PI / 180.0).Apply(new Pt(col * insert.ColumnSpacing, r * insert.RowSpacing));
                    var arrayPos = Transform2D.Translate(step.X, step.Y);
                    var accumulated = parent.Compose(arrayPos);          // posición acumulada → se pasa a anidados
                    var total = accumulated.Compose(local);              // punto de la entidad → marco raíz
                    foreach (var e in block.Entities)
                    {
                        // Nested INSERTs reach Expand again through Convert with depth+1, which is
                        // what the depth cap measures.
                        Convert(e, total, depth + 1);
                    }
                }
            }
        }

        var count = 0;
        foreach (var entity in file.Entities)
        {
            // Counts top-level entities only; block contents are not included.
            count++;
            Convert(entity, Transform2D.Identity, 0);
        }

        // Without any sampled point the bounds are zero and HasBounds is false.
        var min = hasBounds ? new Pt(minX, minY) : default;
        var max = hasBounds ? new Pt(maxX, maxY) : default;
        return new DxfDocument(file, path, primitives, regions, rawUnits, isUnitless, min, max, hasBounds, count);
    }

    /// <summary>
    /// Devuelve una copia del documento sin las entidades de origen de las primitivas indicadas.
    /// Null si nada coincide con entidades de top-level de este documento.
    /// </summary>
    public DxfDocument? WithoutPrimitives(IReadOnlyCollection<Primitive> toRemove)
    {
        // Entities are compared by reference, so only primitives from this document's own DxfFile
        // can match.
        var set = new HashSet<DxfEntity>();
        foreach (var p in toRemove)
        {
            if (p.Source != null)
            {
                set.Add(p.Source);
            }
        }

        if (set.Count == 0)
        {
            return null;
        }

        var indices = new List<int>();
        // Primitives from inside blocks point at block entities, which never appear here, so they
        // cannot be removed this way.
        for (var i = 0; i < File.Entities.Count; i++)
        {
            if (set.Contains(File.Entities[i]))
            {
                indices.Add(i);
            }
        }

        if (indices.Count == 0)
        {
            return null;
        }

        var clone = DxfIo.Clone(File);
        // Removal runs from the highest index down so earlier removals do not shift the later
        // indices; this relies on the clone keeping the same entity order.
        for (var k = indices.Count - 1; k >= 0; k--)
        {
            clone.Entities.RemoveAt(indices[k]);
        }

        // The copy is re-analysed from scratch, so its primitives are new instances.
        return From(clone, Path);
    }
}
