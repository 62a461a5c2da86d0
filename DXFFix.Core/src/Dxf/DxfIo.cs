using IxMilia.Dxf;

namespace DXFFix.Core.Dxf;

/// <summary>
/// Serialización DXF robusta para los archivos reales: escribe al menos en una versión moderna
/// y, si el guardado falla, reintenta sin los objetos de la sección OBJECTS.
/// </summary>
internal static class DxfIo
{
    // Las entidades LWPOLYLINE y HATCH no existían en R12, pero los archivos suelen declarar AC1009 →
    // IxMilia las suprime al guardar. Se escribe siempre al menos en AC1015.
    private static readonly DxfAcadVersion MinVersion = DxfAcadVersion.R2000;

    private static void EnsureModern(DxfFile file)
    {
        // Only raises the version; files already newer keep theirs.
        if (file.Header.Version < MinVersion)
        {
            file.Header.Version = MinVersion;
        }
    }

    /// <summary>Clon del archivo vía memoria (Save→Load), con escritura modernizada. Si falla el guardado directo,
    /// reintenta sin los objetos de la sección OBJECTS.</summary>
    public static DxfFile Clone(DxfFile file)
    {
        // The caller's version is restored afterwards, so cloning does not change the source
        // header.
        var origVersion = file.Header.Version;
        EnsureModern(file);
        try
        {
            using var ms = new MemoryStream();
            file.Save(ms, true);
            ms.Position = 0;
            return DxfFile.Load(ms);
        }
        catch (Exception)
        {
            // Fallback: quitar temporalmente los objetos e intentarlo otra vez.
            var stash = file.Objects.ToList();
            // If the second save also fails, the exception propagates after the objects are
            // restored.
            file.Objects.Clear();
            try
            {
                using var ms2 = new MemoryStream();
                file.Save(ms2, true);
                ms2.Position = 0;
                return DxfFile.Load(ms2);
            }
            finally
            {
                // The original objects are always put back, so the source file is left as it was
                // even on failure.
                file.Objects.Clear();
                foreach (var o in stash)
                {
                    file.Objects.Add(o);
                }
            }
        }
        finally
        {
            file.Header.Version = origVersion;
        }
    }

    /// <summary>Guarda el archivo; si falla, reintenta sin los objetos de la sección OBJECTS.
    /// Si aun así la librería falla (p. ej. con HATCH), lanza <see cref="Repair.DxfWriteException"/>.</summary>
    public static void SaveResilient(DxfFile file, string outputPath)
    {
        // Unlike Clone, the raised version is kept on the file passed in.
        EnsureModern(file);
        try
        {
            file.Save(outputPath, true);
        }
        catch (Exception)
        {
            try
            {
                // The objects are removed from the caller's file for good; anything using them
                // afterwards sees an empty OBJECTS section.
                file.Objects.Clear();
                file.Save(outputPath, true);
            }
            catch (Exception inner)
            {
                throw new Repair.DxfWriteException(
                    "Écriture DXF impossible pour ce fichier (limitation de la librairie sur certaines entités, ex. HATCH). " +
                    "L'analyse reste valide ; l'export sera pris en charge ultérieurement.", inner);
            }
        }
    }
}
