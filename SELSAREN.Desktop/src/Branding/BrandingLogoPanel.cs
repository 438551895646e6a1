/*
 * A panel that paints a given logo in one of two ways. By default it draws the image stretched
 * over the whole client area, starting at 96×96. In soft-surface mode, starting at 44×44, it draws
 * a white rounded card with a light grey border and centres a square logo inside it. All drawing
 * happens in OnPaint with anti-aliasing and high-quality interpolation. The fill and the outline
 * come from the same rounded-path builder.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SELSAREN.Desktop.Branding;

internal sealed class BrandingLogoPanel : Panel
{
    private readonly Image _logo;
    private readonly bool _useSoftSurface;

    public BrandingLogoPanel(Image logo, bool useSoftSurface = false)
    {
        _logo = logo;
        _useSoftSurface = useSoftSurface;

        // Double buffering keeps the panel from flickering when it repaints.
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        // This is only the starting size; OnPaint works from ClientRectangle, so the drawing
        // follows any later resize.
        Size = useSoftSurface ? new Size(44, 44) : new Size(96, 96);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        var bounds = ClientRectangle;

        if (_useSoftSurface)
        {
            // Pulling the card in by one pixel keeps the border pen's right and bottom edges
            // inside the client area.
            const int inset = 1;
            var surface = new Rectangle(
                inset,
                inset,
                bounds.Width - (inset * 2),
                bounds.Height - (inset * 2));

            using var background = new SolidBrush(Color.FromArgb(255, 255, 255));
            using var border = new Pen(Color.FromArgb(223, 227, 233));
            FillRoundedRectangle(e.Graphics, background, surface, 10);
            DrawRoundedRectangle(e.Graphics, border, surface, 10);

            // For the 44×44 default, the surface is 42×42 at (1,1) and markSize is 34. The offset
            // is (42−34)/2 = 4, so the logo lands at (5,5) with size 34×34.
            var markSize = Math.Min(surface.Width, surface.Height) - 8;
            var logoBounds = new Rectangle(
                surface.X + ((surface.Width - markSize) / 2),
                surface.Y + ((surface.Height - markSize) / 2),
                markSize,
                markSize);
            e.Graphics.DrawImage(_logo, logoBounds);
            return;
        }

        // The image fills the client rectangle exactly, so its aspect ratio is kept only if the
        // panel's is the same.
        e.Graphics.DrawImage(_logo, bounds);
    }

    private static void FillRoundedRectangle(
        Graphics graphics,
        Brush brush,
        Rectangle bounds,
        int radius)
    {
        using var path = CreateRoundedRectanglePath(bounds, radius);
        graphics.FillPath(brush, path);
    }

    private static void DrawRoundedRectangle(
        Graphics graphics,
        Pen pen,
        Rectangle bounds,
        int radius)
    {
        using var path = CreateRoundedRectanglePath(bounds, radius);
        graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// Builds the outline from four quarter-arcs, starting top-left and going clockwise: 180°,
    /// 270°, 0° and then 90°. AddArc joins each arc to the previous one with a straight edge, and
    /// CloseFigure adds the final left edge. With radius 10 each arc box is 20×20, so bounds
    /// smaller than that in either direction make the arcs overlap.
    /// </summary>
    private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        var diameter = radius * 2;
        // The same rectangle struct is moved to each corner in turn by changing only its X or Y.
        var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));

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
