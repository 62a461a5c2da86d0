/* Stand-in for the IxMilia.Dxf package: the entity base class and the entity kept as it came. */
namespace IxMilia.Dxf.Entities;

/// <summary>
/// One entity of the ENTITIES section or of a block; entities compare by reference.
/// </summary>
public abstract class DxfEntity
{
    /// <summary>DXF name of the entity ("LINE").</summary>
    public abstract string EntityType { get; }

    public string Layer { get; set; } = "0";

    /// <summary>Colour number (group 62); 256 is BYLAYER.</summary>
    public short Color { get; set; } = 256;

    /// <summary>Pairs as read, with the records that belong to the entity; written back for kinds not written from properties.</summary>
    internal List<DxfCodePair> Raw { get; } = [];

    /// <summary>True for the kinds the writer rebuilds from their properties.</summary>
    internal virtual bool WrittenFromProperties => false;

    /// <summary>Takes the entity's own record; its first pair is the code-0 type.</summary>
    internal virtual void Read(List<DxfCodePair> record)
    {
        foreach (var p in record.Skip(1))
        {
            Apply(p);
        }
    }

    /// <summary>Takes one pair; the base takes layer and colour.</summary>
    internal virtual void Apply(DxfCodePair p)
    {
        if (p.Code == 8)
        {
            Layer = p.Text;
        }
        else if (p.Code == 62)
        {
            Color = (short)p.Int;
        }
    }

    /// <summary>Writes the pairs after type, layer and colour.</summary>
    internal virtual void WriteBody(DxfWriter w)
    {
    }

    internal void Write(DxfWriter w)
    {
        if (!WrittenFromProperties && Raw.Count > 0)
        {
            foreach (var p in Raw)
            {
                w.Pair(p.Code, p.Value);
            }

            return;
        }

        w.Pair(0, EntityType);
        w.Pair(8, Layer);
        if (Color != 256)
        {
            w.Pair(62, Color);
        }

        WriteBody(w);
    }
}

/// <summary>
/// Any other entity kind (TEXT, POINT, DIMENSION…): read, kept in place and written back as it came.
/// </summary>
internal sealed class DxfUnknownEntity(string type) : DxfEntity
{
    public override string EntityType => type;
}
