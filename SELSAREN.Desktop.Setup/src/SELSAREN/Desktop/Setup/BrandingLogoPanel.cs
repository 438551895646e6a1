/*
 * A panel that paints a logo image. By default it stretches the image over a 96x96 client area.
 * With useSoftSurface it draws a 44x44 white rounded tile with a light grey border and centres the
 * logo inside it. The fill and the outline share a GraphicsPath built from four corner arcs.
 */
namespace SELSAREN.Desktop.Setup;

internal sealed class BrandingLogoPanel : System.Windows.Forms.Panel
{
    /// <summary>
    /// The panel never disposes this image; it belongs to the caller.
    /// </summary>
    private readonly System.Drawing.Image _logo;
    private readonly bool _useSoftSurface;

    public BrandingLogoPanel(System.Drawing.Image logo, bool useSoftSurface = false)
    {
        _logo = logo;
        _useSoftSurface = useSoftSurface;
        // Double buffering avoids flicker on repaint, and the transparent back colour lets the
        // parent show through around the rounded corners.
        DoubleBuffered = true;
        BackColor = System.Drawing.Color.Transparent;
        Size = useSoftSurface ? new System.Drawing.Size(44, 44) : new System.Drawing.Size(96, 96);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        var bounds = ClientRectangle;
        if (_useSoftSurface)
        {
            // The 1-pixel inset keeps the 1-pixel border inside the client area; a 44x44 panel
            // gets a 42x42 tile.
            const int inset = 1;
            var innerBounds = new System.Drawing.Rectangle(
                inset,
                inset,
                bounds.Width - (inset * 2),
                bounds.Height - (inset * 2));

            using var surfaceBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255));
            using var borderPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(223, 227, 233));
            FillRoundedRectangle(e.Graphics, surfaceBrush, innerBounds, 10);
            DrawRoundedRectangle(e.Graphics, borderPen, innerBounds, 10);

            var padding = 4;
            // For the default 44x44 size: the tile is 42 pixels, so logoSize is 42 - 8 = 34 and
            // the offset is (42 - 34) / 2 = 4. The destination is therefore (5, 5, 34, 34).
            var logoSize = Math.Min(innerBounds.Width, innerBounds.Height) - (padding * 2);
            var destination = new System.Drawing.Rectangle(
                innerBounds.X + ((innerBounds.Width - logoSize) / 2),
                innerBounds.Y + ((innerBounds.Height - logoSize) / 2),
                logoSize,
                logoSize);

            e.Graphics.DrawImage(_logo, destination);
            return;
        }

        // Without the soft surface the image fills the whole client rectangle, so a non-square
        // image is distorted.
        e.Graphics.DrawImage(_logo, bounds);
    }

    private static void FillRoundedRectangle(
        System.Drawing.Graphics graphics,
        System.Drawing.Brush brush,
        System.Drawing.Rectangle bounds,
        int radius)
    {
        using var path = CreateRoundedRectanglePath(bounds, radius);
        graphics.FillPath(brush, path);
    }

    private static void DrawRoundedRectangle(
        System.Drawing.Graphics graphics,
        System.Drawing.Pen pen,
        System.Drawing.Rectangle bounds,
        int radius)
    {
        using var path = CreateRoundedRectanglePath(bounds, radius);
        graphics.DrawPath(pen, path);
    }

    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectanglePath(
        System.Drawing.Rectangle bounds,
        int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Each corner arc lies in a diameter-sized square that moves clockwise from the top-left
        // corner to the top-right, bottom-right and bottom-left corners. AddArc joins consecutive
        // arcs with straight edges, and CloseFigure adds the final left edge. A radius of 10 gives
        // 20x20 corner squares.
        var diameter = radius * 2;
        var arc = new System.Drawing.Rectangle(bounds.Location, new System.Drawing.Size(diameter, diameter));

        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();

        return path;
    }
}
