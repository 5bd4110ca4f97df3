using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Utilities;

namespace Velvotra.Launcher.Desktop;

// The shared electronics of the rack, one instance for the window and for every
// renderer snapshot: the Xolonium cut, the machined surface, the daubed bevel that
// makes every text surface a sunk panel and every control a keycap.
public static class Kit
{
    static readonly Dictionary<string, Bitmap> Images = new();
    static readonly Dictionary<Color, IBrush> Solids = new();

    /// <summary>
    /// The assembly's name is the avares authority, so asset paths follow the assembly name rather
    /// than the namespace.
    /// </summary>
    static string Assembly => typeof(Kit).Assembly.GetName().Name!;

    static Uri Asset(string name) => new($"avares://{Assembly}/Assets/{name}");

    // Decoded at most once; the backgrounds outlive every repaint.
    public static Bitmap Image(string name)
    {
        // Cached by name and never evicted or disposed, so repeated calls with the same name
        // return the same Bitmap instance.
        if (!Images.TryGetValue(name, out Bitmap? image))
        {
            using Stream stream = AssetLoader.Open(Asset(name));
            image = new Bitmap(stream);
            Images[name] = image;
        }

        return image;
    }

    // Raw bytes of an asset (the window icon, the shortcut icon), read straight from
    // the package like the bitmaps.
    public static byte[] AssetBytes(string name)
    {
        using Stream stream = AssetLoader.Open(Asset(name));
        using MemoryStream memory = new();
        // This is not cached. Each call reopens the asset and returns a new array that the caller
        // owns.
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    static FontFamily? family;
    /// <summary>
    /// The family is built once, but Regular and Bold make a new Typeface on every access.
    /// </summary>
    public static FontFamily Family => family ??= new FontFamily($"avares://{Assembly}/Assets/Fonts#Xolonium");
    public static Typeface Regular => new(Family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    public static Typeface Bold => new(Family, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);

    public static readonly Color Ink = C("#e8ecf2"), Muted = C("#aab2c0"), Dim = C("#7b8494");
    public static readonly Color Acc = C("#5a7aa2"), AccHi = C("#8fa9c9");
    public static Color C(string hex) => Color.Parse(hex);
    /// <summary>
    /// Alpha is a 0–1 fraction rounded to a byte. For example, 0.35 gives 89 and 0.55 gives 140.
    /// </summary>
    public static Color A(int r, int g, int b, double a) =>
        Color.FromArgb((byte)Math.Round(a * 255), (byte)r, (byte)g, (byte)b);

    // One immutable solid per distinct color for every process, so each DrawingContext
    // operation takes the single-brush path (no per-call ImmutableSolidColorBrush
    // allocation). The cache allocates on first use only.
    public static IBrush S(Color c)
    {
        // Keyed by the whole color, alpha included, so each translucent shade gets its own brush.
        // Entries are never removed.
        return Solids.TryGetValue(c, out IBrush? b)
            ? b
            : Solids[c] = new ImmutableSolidColorBrush(c);
    }

    public static IBrush S(string hex) => S(C(hex));

    /// <summary>
    /// Relative endpoints stretch the gradient from top to bottom over each filled rectangle's own
    /// bounds, whatever its height.
    /// </summary>
    public static IBrush Vertical(params (double Offset, string Color)[] stops)
    {
        LinearGradientBrush brush = new() { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
        foreach ((double offset, string color) in stops) brush.GradientStops.Add(new GradientStop(C(color), offset));
        return brush;
    }

    public static readonly IBrush Metal = Vertical((0, "#464c58"), (0.30, "#383d48"), (1, "#2d313b"));
    public static readonly IBrush MetalButton = Vertical((0, "#717887"), (0.46, "#555c69"), (0.54, "#484e5a"), (1, "#525865"));
    public static readonly IBrush MetalButtonDown = Vertical((0, "#363b45"), (1, "#40454f"));
    public static readonly IBrush DefaultButton = Vertical((0, "#7d9bc1"), (0.48, "#57779e"), (0.54, "#4a698f"), (1, "#52729a"));

    // The metal's brushes one-shot, keyed by origin (windows differ): a frame's
    // metal paint is two fills.
    static readonly Dictionary<Point, IBrush> NoiseAt = new();

    public static IBrush Noise(Point origin)
    {
        // The 300-unit tile is anchored at `origin` in absolute units rather than at the filled
        // rectangle, so fills that share an origin continue the same noise across their edges.
        return NoiseAt.TryGetValue(origin, out IBrush? b) ? b : NoiseAt[origin] = new ImageBrush(Image("noise300.png"))
        {
            TileMode = TileMode.Tile,
            DestinationRect = new RelativeRect(origin.X, origin.Y, 300, 300, RelativeUnit.Absolute),
        };
    }

    public static readonly IBrush Block = Vertical((0, "#c3d6ee"), (0.40, "#7d9cc4"), (0.60, "#4e6d94"), (1, "#6c8bb2"));
    public static readonly IBrush BlockStopped = Vertical((0, "#999fa6"), (0.40, "#727a85"), (0.60, "#4f5763"), (1, "#646d7a"));

    public static void Fill(DrawingContext g, double x, double y, double w, double h, IBrush b)
    {
        // Zero or negative sizes draw nothing, so outlines on rects only one or two units across
        // simply lose sides.
        if (w > 0 && h > 0) g.FillRectangle(b, new Rect(x, y, w, h));
    }

    public static void Fill(DrawingContext g, Rect r, IBrush b)
    {
        Fill(g, r.X, r.Y, r.Width, r.Height, b);
    }

    public static void Ring(DrawingContext g, Rect r, Color c, double d = 1)
    {
        IBrush b = S(c);
        // The rows span the full width, and the columns start one unit lower and end one unit
        // higher, so no corner is painted twice and translucent colors don't darken there. With r
        // = (10,10,20,20) and d = 1, the rows run x 9..30 at y 9 and y 30, and the columns run y
        // 10..29.
        Fill(g, r.X - d, r.Y - d, r.Width + 2 * d, 1, b);
        Fill(g, r.X - d, r.Bottom + d - 1, r.Width + 2 * d, 1, b);
        Fill(g, r.X - d, r.Y - d + 1, 1, r.Height + 2 * d - 2, b);
        Fill(g, r.Right + d - 1, r.Y - d + 1, 1, r.Height + 2 * d - 2, b);
    }

    // The keycap: highlight on the upper-left, shadow underneath.
    public static void Raised(DrawingContext g, Rect r, double light = 0.34, double dark = 0.55)
    {
        IBrush shadow = S(A(0, 0, 0, dark)), lit = S(A(255, 255, 255, light));
        // The shadow goes first, so the highlight overlays it at the top-right and bottom-left
        // pixels.
        Fill(g, r.X, r.Bottom - 1, r.Width, 1, shadow);
        Fill(g, r.Right - 1, r.Y, 1, r.Height, shadow);
        Fill(g, r.X, r.Y, r.Width, 1, lit);
        // This starts one row down so the top-left pixel is lit only once.
        Fill(g, r.X, r.Y + 1, 1, r.Height - 1, lit);
    }

    // The engraved well every text surface sits in; `r` is the outer edge.
    public static void Sunken(DrawingContext g, Rect r)
    {
        IBrush lower = S(A(255, 255, 255, 0.20));
        // Drawn before the dark bands so they overlay its top-right and bottom-left pixels.
        Fill(g, r.X, r.Bottom - 1, r.Width, 1, lower);
        Fill(g, r.Right - 1, r.Y, 1, r.Height, lower);
        IBrush soft = S(A(0, 0, 0, 0.35));
        Fill(g, r.X, r.Y, r.Width, 2, soft);
        Fill(g, r.X, r.Y + 2, 2, r.Height - 2, soft);
        // Laid over the soft band: the outermost row and column get both shades, and the second
        // row and column get only the soft one.
        IBrush hard = S(A(0, 0, 0, 0.75));
        Fill(g, r.X, r.Y, r.Width, 1, hard);
        Fill(g, r.X, r.Y + 1, 1, r.Height - 1, hard);
    }

    // A lesser seam for ruling lines: cuts the metal, is not cut by it.
    public static void Thin(DrawingContext g, Rect r)
    {
        IBrush lower = S(A(255, 255, 255, 0.14)), upper = S(A(0, 0, 0, 0.60));
        Fill(g, r.X, r.Bottom - 1, r.Width, 1, lower);
        Fill(g, r.Right - 1, r.Y, 1, r.Height, lower);
        Fill(g, r.X, r.Y, r.Width, 1, upper);
        Fill(g, r.X, r.Y + 1, 1, r.Height - 1, upper);
    }

    public static void MetalFill(DrawingContext g, Rect r, Point origin)
    {
        // The gradient goes first and the noise over it. Reversing the order would hide the noise
        // under the opaque metal.
        g.FillRectangle(Metal, r);
        g.FillRectangle(Noise(origin), r);
    }

    public static void Dotted(DrawingContext g, Rect r, Color c)
    {
        IBrush b = S(c);
        // Dots fall on every second unit, starting at the top-left corner pixel.
        for (double x = r.X; x < r.Right; x += 2)
        {
            Fill(g, x, r.Y, 1, 1, b);
            Fill(g, x, r.Bottom - 1, 1, 1, b);
        }

        // Starting two units down keeps the rows' parity. The loop stops short of the bottom row,
        // which the first loop already drew.
        for (double y = r.Y + 2; y < r.Bottom - 1; y += 2)
        {
            Fill(g, r.X, y, 1, 1, b);
            Fill(g, r.Right - 1, y, 1, 1, b);
        }
    }

    // The fit art is blown up nearest.
    public static void Pixel(DrawingContext g, string image, Rect dest)
    {
        using DrawingContext.PushedState clip = g.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None });
        // Nearest-neighbour applies only while the pushed state lives, which is until this method
        // returns.
        g.DrawImage(Image(image), dest);
    }

    // Letterspacing is 0.3px up to 13pt, above that 1.5% of the point size.
    public static double Spacing(double size) => size <= 13 ? 0.3 : size * 0.015;

    /// <summary>
    /// A null spacing falls back to Spacing(size): 13pt gives 0.3px, 14pt gives 0.21px and 30pt
    /// gives 0.45px. Pass 0 to turn it off. A maxLines of 0 leaves the line count unlimited.
    /// </summary>
    public static TextLayout Text(string text, double size, bool bold, IBrush brush, double maxWidth = double.PositiveInfinity, double lineHeight = double.NaN, IReadOnlyList<ValueSpan<TextRunProperties>>? spans = null, bool wrap = false, bool ellipsis = false, double? spacing = null, int maxLines = 0)
    {
        return new TextLayout(text, bold ? Bold : Regular, size, brush, textWrapping: wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, textTrimming: ellipsis ? TextTrimming.CharacterEllipsis : TextTrimming.None, maxWidth: maxWidth, lineHeight: lineHeight, letterSpacing: spacing ?? Spacing(size), maxLines: maxLines, textStyleOverrides: spans);
    }

    // Draws one line of text vertically centered in a `box`-tall band at `top`,
    // with an optional shadow copy offset by (`sx`, `sy`) behind it. Returns the
    // advance width.
    public static double Draw(DrawingContext g, string text, double size, bool bold, Color color, double x, double top,
        double box, Color? shadow = null, double sx = 0, double sy = 1, double maxWidth = double.PositiveInfinity, bool ellipsis = false, double? spacing = null)
    {
        using TextLayout line = Text(text, size, bold, S(color), maxWidth, ellipsis: ellipsis, spacing: spacing);
        // Rounded to a whole unit. For example, top 10, box 24 and height 17 give 13.5, which
        // rounds to 14.
        double y = Math.Round(top + (box - line.Height) / 2);
        // This is a separate layout in the shadow color, drawn first so it sits behind the text.
        if (shadow is Color hard) using (TextLayout back = Text(text, size, bold, S(hard), maxWidth, ellipsis: ellipsis, spacing: spacing)) back.Draw(g, new Point(x + sx, y + sy));
        line.Draw(g, new Point(x, y));
        // This is the main line's width after any ellipsis trimming. The shadow offset is not
        // included.
        return line.WidthIncludingTrailingWhitespace;
    }

    // The advance of a line, for the caller's lane arithmetic.
    public static double Width(string text, double size, bool bold, double? spacing = null)
    {
        // The brush plays no part in measuring. Size, bold and spacing must match the Draw call
        // for the widths to agree.
        using TextLayout line = Text(text, size, bold, S(Ink), spacing: spacing);
        return line.WidthIncludingTrailingWhitespace;
    }

    // Run properties for a styled span within a text layout.
    public static TextRunProperties Run(double size, bool bold, Color color)
    {
        return new GenericTextRunProperties(bold ? Bold : Regular, size, foregroundBrush: S(color));
    }
}
