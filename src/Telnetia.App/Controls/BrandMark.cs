/*
 * Draws an isometric cube that fills the control's bounds, as three filled four-corner faces in
 * three shades of blue, lightest on top. Face turns a list of corners into a closed, filled
 * StreamGeometry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telnetia.App.Controls;

/// <summary>The product's small drawn mark: a solid seen corner-on, its top face lit.</summary>
public sealed class BrandMark : Control
{
    static readonly IBrush Top = new SolidColorBrush(Color.Parse("#3B6FF0"));
    static readonly IBrush Left = new SolidColorBrush(Color.Parse("#1D4ED8"));
    static readonly IBrush Right = new SolidColorBrush(Color.Parse("#15358F"));

    public override void Render(DrawingContext context)
    {
        // The corner heights step by a quarter of the height; a control 32 high puts corners at y
        // = 0, 8, 16, 24 and 32.
        double w = Bounds.Width, h = Bounds.Height, q = h / 4;
        Point top = new(w / 2, 0), left = new(0, q), right = new(w, q), centre = new(w / 2, 2 * q),
            bottomLeft = new(0, 3 * q), bottomRight = new(w, 3 * q), bottom = new(w / 2, h);
        context.DrawGeometry(Top, null, Face(top, right, centre, left));
        context.DrawGeometry(Left, null, Face(left, centre, bottom, bottomLeft));
        context.DrawGeometry(Right, null, Face(centre, right, bottomRight, bottom));
    }

    static StreamGeometry Face(params Point[] corners)
    {
        var geometry = new StreamGeometry();
        using var g = geometry.Open();
        // The true flag fills the figure, and EndFigure(true) closes it back to the first corner.
        g.BeginFigure(corners[0], true);
        foreach (var p in corners[1..]) g.LineTo(p);
        g.EndFigure(true);
        return geometry;
    }
}
