/*
 * Paints the background over the whole bounds, then draws only an L-shaped mark 8 units long at
 * each corner with a 1-unit pen, and no full border. Reusing Border's properties and registering
 * them with AffectsRender makes a change to either brush redraw the frame.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telnetia.App.Controls;

/// <summary>A framed holder for one child: its background with short registration marks at the corners.</summary>
public sealed class RegFrame : Decorator
{
    const double Mark = 8;

    /// <summary>
    /// AddOwner shares Border's property, so setters and styles that target it apply here as well.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BackgroundProperty = Border.BackgroundProperty.AddOwner<RegFrame>();
    public static readonly StyledProperty<IBrush?> BorderBrushProperty = Border.BorderBrushProperty.AddOwner<RegFrame>();

    static RegFrame() => AffectsRender<RegFrame>(BackgroundProperty, BorderBrushProperty);

    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Background is { } background) context.FillRectangle(background, new Rect(Bounds.Size));
        // With no border brush, only the background is drawn.
        if (BorderBrush is not { } brush) return;
        var pen = new Pen(brush, 1);
        // The half-unit inset puts each 1-wide line along a pixel's centre, so it is not split
        // over two pixels at scale 1.
        double o = 0.5, w = Bounds.Width - o, h = Bounds.Height - o;
        // dx and dy point each mark inward from its corner along x and y.
        foreach (var (x, y, dx, dy) in new[] { (o, o, 1, 1), (w, o, -1, 1), (o, h, 1, -1), (w, h, -1, -1) })
        {
            context.DrawLine(pen, new Point(x, y), new Point(x + dx * Mark, y));
            context.DrawLine(pen, new Point(x, y), new Point(x, y + dy * Mark));
        }
    }
}
