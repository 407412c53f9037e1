using SabDecoder.Model;

namespace SabDecoder.Dwg;

/// <summary>One <c>INSERT</c> along the drill-down path. An array <c>INSERT</c> may put many instances of the same
/// definition on the drawing. They all share one <c>INSERT</c> handle, so the grid cell is what tells them
/// apart.</summary>
public sealed class InsertStep
{
    /// <summary>Name of the block the <c>INSERT</c> instantiates.</summary>
    public string BlockName { get; init; } = "";

    /// <summary>Handle of the <c>INSERT</c> entity itself.</summary>
    public ulong InsertHandle { get; init; }

    /// <summary>Grid cell of an array instance; <c>0</c> for a single <c>INSERT</c>.</summary>
    public int Row { get; init; }
    /// <summary>
    /// Both stay 0 for a plain INSERT, and Walk numbers cells from 0 upward, so cell [0,0] of an
    /// array prints like a single INSERT.
    /// </summary>
    public int Column { get; init; }

    /// <summary>The transform from the inner frame up into the enclosing one, rotation included (per <c>Column</c>/<c>Row</c>
    /// in expansion mode, matching AutoCAD's <c>EXPLODE</c>).</summary>
    public AffineTransform Transform { get; init; } = AffineTransform.Identity;

    /// <summary>
    /// The handle alone is not unique for arrays, so the cell suffix is added whenever either index
    /// is non-zero.
    /// </summary>
    public override string ToString()
        => Row == 0 && Column == 0
            ? $"{BlockName}#{InsertHandle:X}"
            : $"{BlockName}#{InsertHandle:X}[{Row},{Column}]";
}
