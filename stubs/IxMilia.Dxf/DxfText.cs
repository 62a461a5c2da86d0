/* Stand-in for the IxMilia.Dxf package: the ASCII DXF reader and writer behind DxfFile.Load and DxfFile.Save. */
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

/// <summary>
/// Reads the HEADER ($ACADVER, $INSUNITS), the LAYER table, BLOCKS, ENTITIES and OBJECTS sections.
/// </summary>
internal static class DxfReader
{
    /// <summary>
    /// Only ASCII DXF is read here; IxMilia.Dxf also reads binary DXF.
    /// </summary>
    public static DxfFile Read(Stream stream)
    {
        var pairs = Pairs(stream);
        var file = new DxfFile();
        for (var i = 0; i + 1 < pairs.Count; i++)
        {
            if (pairs[i].Code != 0 || pairs[i].Text != "SECTION")
            {
                continue;
            }

            var end = i + 2;
            while (end < pairs.Count && !(pairs[end].Code == 0 && pairs[end].Text is "ENDSEC" or "EOF"))
            {
                end++;
            }

            var body = pairs.GetRange(i + 2, end - i - 2);
            switch (pairs[i + 1].Text)
            {
                case "HEADER":
                    ReadHeader(file.Header, body);
                    break;
                // Of the tables only LAYER entries are kept, and of each only its name (group 2);
                // IxMilia.Dxf also reads the other tables and each layer's colour and linetype.
                case "TABLES":
                    foreach (var rec in Records(body).Where(r => Kind(r) == "LAYER"))
                    {
                        file.Layers.Add(new DxfLayer(rec.FirstOrDefault(p => p.Code == 2).Value?.Trim() ?? ""));
                    }

                    break;
                case "BLOCKS":
                    ReadBlocks(file, Records(body));
                    break;
                case "ENTITIES":
                    file.Entities.AddRange(Entities(Records(body)));
                    break;
                // Objects are kept as raw pair lists, where IxMilia.Dxf reads them into typed
                // object classes.
                case "OBJECTS":
                    file.Objects.AddRange(Records(body).Select(r => new DxfObject(r)));
                    break;
            }

            i = end;
        }

        return file;
    }

    private static List<DxfCodePair> Pairs(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(buffer.ToArray());
        }
        catch (DecoderFallbackException)
        {
            text = Encoding.Latin1.GetString(buffer.ToArray());
        }

        var lines = text.TrimStart('\uFEFF').Split('\n');
        var pairs = new List<DxfCodePair>(lines.Length / 2);
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                throw new InvalidDataException($"Line {i + 1} is not an ASCII DXF group code: '{lines[i].Trim()}'.");
            }

            pairs.Add(new DxfCodePair(code, lines[i + 1].TrimEnd()));
            if (code == 0 && pairs[^1].Text == "EOF")
            {
                break;
            }
        }

        return pairs;
    }

    /// <summary>
    /// Only $ACADVER and $INSUNITS are taken; every other header variable is dropped, where
    /// IxMilia.Dxf reads them into DxfHeader properties.
    /// </summary>
    private static void ReadHeader(DxfHeader header, List<DxfCodePair> body)
    {
        var name = "";
        foreach (var p in body)
        {
            if (p.Code == 9)
            {
                name = p.Text;
            }
            else if (p.Code == 1 && name == "$ACADVER")
            {
                header.Version = DxfHeader.ParseVersion(p.Text);
            }
            else if (p.Code == 70 && name == "$INSUNITS")
            {
                header.DefaultDrawingUnits = (DxfUnits)p.Int;
            }
        }
    }

    private static void ReadBlocks(DxfFile file, List<List<DxfCodePair>> recs)
    {
        for (var k = 0; k < recs.Count; k++)
        {
            if (Kind(recs[k]) != "BLOCK")
            {
                continue;
            }

            var block = new DxfBlock();
            foreach (var p in recs[k])
            {
                if (p.Code == 2)
                {
                    block.Name = p.Text;
                }
                else if (p.Code is 10 or 20 or 30)
                {
                    block.BasePoint = block.BasePoint.With(p);
                }
            }

            var first = k + 1;
            while (k + 1 < recs.Count && Kind(recs[k + 1]) != "ENDBLK")
            {
                k++;
            }

            block.Entities.AddRange(Entities(recs.GetRange(first, k + 1 - first)));
            file.Blocks.Add(block);
        }
    }

    /// <summary>
    /// One entity per record; the VERTEX, ATTRIB and SEQEND records after a POLYLINE or INSERT belong to it.
    /// </summary>
    private static List<DxfEntity> Entities(List<List<DxfCodePair>> recs)
    {
        var list = new List<DxfEntity>();
        for (var k = 0; k < recs.Count; k++)
        {
            var type = Kind(recs[k]);
            // Only these nine kinds are parsed; TEXT, DIMENSION and any other kind are kept as raw
            // pairs, where IxMilia.Dxf parses them into their own entity classes.
            DxfEntity e = type switch
            {
                "LINE" => new DxfLine(),
                "CIRCLE" => new DxfCircle(),
                "ARC" => new DxfArc(),
                "ELLIPSE" => new DxfEllipse(),
                "LWPOLYLINE" => new DxfLwPolyline(),
                "POLYLINE" => new DxfPolyline(),
                "SPLINE" => new DxfSpline(),
                "INSERT" => new DxfInsert(),
                "HATCH" => new DxfHatch(),
                _ => new DxfUnknownEntity(type),
            };
            try
            {
                e.Read(recs[k]);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                // A record this reader cannot make sense of is kept as it came.
                e = new DxfUnknownEntity(type);
            }

            e.Raw.AddRange(recs[k]);
            while (e is DxfPolyline or DxfInsert && k + 1 < recs.Count && Kind(recs[k + 1]) is "VERTEX" or "ATTRIB" or "SEQEND")
            {
                var sub = recs[++k];
                e.Raw.AddRange(sub);
                if (e is DxfPolyline pl && Kind(sub) == "VERTEX")
                {
                    pl.ReadVertex(sub);
                }

                if (Kind(sub) == "SEQEND")
                {
                    break;
                }
            }

            list.Add(e);
        }

        return list;
    }

    private static string Kind(List<DxfCodePair> rec) => rec[0].Code == 0 ? rec[0].Text : "";

    /// <summary>Splits a section body into records, each starting at its code-0 pair.</summary>
    private static List<List<DxfCodePair>> Records(List<DxfCodePair> body)
    {
        var recs = new List<List<DxfCodePair>>();
        foreach (var p in body)
        {
            if (p.Code == 0 || recs.Count == 0)
            {
                recs.Add([]);
            }

            recs[^1].Add(p);
        }

        return recs;
    }
}

/// <summary>
/// Writes group code/value pairs with invariant numbers.
/// </summary>
internal sealed class DxfWriter(TextWriter text)
{
    public void Pair(int code, string value)
    {
        text.Write(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
        text.Write("\r\n");
        text.Write(value);
        text.Write("\r\n");
    }

    public void Pair(int code, double value) => Pair(code, value.ToString("R", CultureInfo.InvariantCulture));

    public void Pair(int code, int value) => Pair(code, value.ToString(CultureInfo.InvariantCulture));

    public void Point(int code, DxfPoint p)
    {
        Pair(code, p.X);
        Pair(code + 10, p.Y);
        Pair(code + 20, p.Z);
    }

    /// <summary>HEADER ($ACADVER, $INSUNITS), the LAYER table, BLOCKS, ENTITIES, OBJECTS (when any), EOF.</summary>
    public static void Write(DxfFile file, TextWriter text)
    {
        var w = new DxfWriter(text);
        // Only $ACADVER and $INSUNITS are written, where IxMilia.Dxf writes the full header.
        w.Section("HEADER");
        w.Pair(9, "$ACADVER");
        w.Pair(1, file.Header.VersionCode);
        w.Pair(9, "$INSUNITS");
        w.Pair(70, (int)file.Header.DefaultDrawingUnits);
        w.Pair(0, "ENDSEC");

        // Only the LAYER table is written, each layer with fixed flags 0, colour 7 and linetype
        // CONTINUOUS; IxMilia.Dxf also writes the other tables and each layer's own colour and
        // linetype.
        w.Section("TABLES");
        w.Pair(0, "TABLE");
        w.Pair(2, "LAYER");
        w.Pair(70, file.Layers.Count);
        foreach (var layer in file.Layers)
        {
            w.Pair(0, "LAYER");
            w.Pair(2, layer.Name);
            w.Pair(70, 0);
            w.Pair(62, 7);
            w.Pair(6, "CONTINUOUS");
        }

        w.Pair(0, "ENDTAB");
        w.Pair(0, "ENDSEC");

        w.Section("BLOCKS");
        foreach (var block in file.Blocks)
        {
            w.Pair(0, "BLOCK");
            w.Pair(8, "0");
            w.Pair(2, block.Name);
            w.Pair(70, 0);
            w.Point(10, block.BasePoint);
            w.Pair(3, block.Name);
            foreach (var e in block.Entities)
            {
                e.Write(w);
            }

            w.Pair(0, "ENDBLK");
            w.Pair(8, "0");
        }

        w.Pair(0, "ENDSEC");

        w.Section("ENTITIES");
        foreach (var e in file.Entities)
        {
            e.Write(w);
        }

        w.Pair(0, "ENDSEC");

        if (file.Objects.Count > 0)
        {
            w.Section("OBJECTS");
            foreach (var p in file.Objects.SelectMany(o => o.Pairs))
            {
                w.Pair(p.Code, p.Value);
            }

            w.Pair(0, "ENDSEC");
        }

        w.Pair(0, "EOF");
    }

    private void Section(string name)
    {
        Pair(0, "SECTION");
        Pair(2, name);
    }
}
