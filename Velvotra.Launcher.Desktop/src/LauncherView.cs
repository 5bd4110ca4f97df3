/*
 * Draws a fixed-size launcher window onto an Avalonia control and turns pointer and key input into
 * string command identifiers. Each render rebuilds a list of hit rectangles in drawing order, and
 * the input handlers test points against the regions from the last frame, newest first. The title
 * bar, menu strip, body, status bar and any open drop-down each draw through a wrapper, so a part
 * that throws is skipped while the rest still paints. Hover, press and scroll state sit in fields
 * that render reads and the pointer handlers write. A button command fires only when the press and
 * the release land on the same region; menu entries are the exception. The notes pane records its
 * measured heights during render, and scrolling is clamped against them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;

namespace Velvotra.Launcher.Desktop;

/// <summary>
/// The launcher's entire screen: the title bar, the menu strip, the banner, and the body.
/// It draws from a <see cref="ViewState" /> that the caller fills in, and reports every
/// object a user can press to <see cref="Command" /> as its identifier.
/// </summary>
public sealed class LauncherView : Control
{
    /// <summary>Window width, borders included.</summary>
    public const double W = 642;
    /// <summary>Window height, borders included.</summary>
    public const double H = 628;

    // Window origin (the border) and client size.
    private const double X0 = 1, Y0 = 1, WW = W - 2, WH = H - 2;
    /// <summary>
    /// Keys are a part's method name joined to an exception type name. The set is static, so it is
    /// shared by every instance and each pair is reported once for the process.
    /// </summary>
    private static readonly HashSet<string> Reported = [];

    /// <summary>
    /// The scroll offset is in points, with 0 at the top. Hover and press hold identifiers from
    /// HitAt, including the empty string for disabled regions.
    /// </summary>
    private ViewState state = new();
    private double scroll;
    private string? hover, pressed;
    /// <summary>
    /// Pane writes both heights during render, and ClampScroll and the page-scroll presses read
    /// them. They start at 0, so until the first paint every clamp pins the scroll to the top.
    /// </summary>
    private double paneTextHeight, paneInnerHeight;

    /// <summary>The state the view renders.</summary>
    public ViewState State
    {
        get => this.state;
        // The clamp uses the heights from the last paint, because new notes are only measured on
        // the next render.
        set { this.state = value; this.ClampScroll(); this.InvalidateVisual(); }
    }

    /// <summary>
    /// Raised with a command identifier when something is activated.
    /// </summary>
    public event Action<string>? Command;

    /// <summary>
    /// Raised on a press that lands on the title bar away from any other control.
    /// </summary>
    public event Action<PointerPressedEventArgs>? DragCaption;

    /// <summary>Which drop-down is unrolled, or <c>null</c> when none is.</summary>
    public string? OpenMenu { get; private set; }

    /// <summary>
    /// In sweep mode the cells from SweepPhase through SweepPhase + 4 light. A phase above 27
    /// lights fewer than five of the 32 cells.
    /// </summary>
    public int SweepPhase { get; set; } = 13;

    /// <summary>
    /// Indexes Items with separators counted, the same numbering the "item:" regions use. -1 means
    /// no entry is lit.
    /// </summary>
    public int MenuHover { get; private set; } = -1;

    /// <summary>
    /// Cleared and refilled on every render in drawing order. HitAt scans it backwards, so a region
    /// added later, such as a drop-down row, wins over anything beneath it.
    /// </summary>
    private readonly List<(Rect Rect, string Id, bool Enabled)> hits = [];

    /// <summary>Occurred while a part of the picture was being drawn, and the control
    /// chose to show the window without it rather than show nothing. Called at most once
    /// per part per kind of failure, from whichever thread painted.</summary>
    public static Action<string, Exception>? RenderError;

    /// <summary>Creates the view, 642 by 628 and focusable so the keyboard reaches it.</summary>
    public LauncherView()
    {
        this.Width = W;
        this.Height = H;
        this.Focusable = true;
        // Anything drawn past the 642 by 628 box, such as the drop-down's shadow, is cut off.
        this.ClipToBounds = true;
    }

    /// <summary>Unrolls a drop-down and lights one of its entries, or closes them.</summary>
    /// <param name="menu"><c>game</c>, <c>help</c>, or <c>null</c>.</param>
    /// <param name="hoverIndex">The entry to light; -1 for none.</param>
    public void ShowMenu(string? menu, int hoverIndex = -1)
    {
        // The value is not checked. Any non-null name other than "help" makes Items fall back to
        // GameMenu, and MenuBox gives it no indent.
        this.OpenMenu = menu;
        this.MenuHover = hoverIndex;
        this.InvalidateVisual();
    }

    /// <summary>Scrolls the notes by a physical distance, clamped. dy is in points.</summary>
    public void ScrollNotes(double dy)
    {
        // A positive dy moves the text up, because Pane starts drawing at content.Y minus the
        // scroll.
        this.scroll += dy;
        this.ClampScroll();
        this.InvalidateVisual();
    }

    /// <summary>Rolls the notes back to the top.</summary>
    public void ResetScroll()
    {
        // No clamp is needed here, because 0 is always inside the allowed range.
        this.scroll = 0;
        this.InvalidateVisual();
    }

    /// <summary>
    /// The range runs from 0 to the text height less the visible height. For example, 500 points of
    /// text in a 300-point pane allows 0 to 200. When the text fits, the upper bound is 0.
    /// </summary>
    private void ClampScroll() =>
        this.scroll = Math.Clamp(this.scroll, 0, Math.Max(0, this.paneTextHeight - this.paneInnerHeight));

    /// <inheritdoc />
    public override void Render(DrawingContext g)
    {
        // Regions are cleared before any part draws. If a part throws, only the regions it added
        // before the throw remain for this frame.
        this.hits.Clear();
        var win = new Rect(X0, Y0, WW, WH);

        // Fills the whole control dark, then lays the metal face and its raised edge over the
        // client area inside the one-pixel border.
        Kit.Fill(g, 0, 0, W, H, Kit.S("#07080b"));
        Kit.MetalFill(g, win, win.TopLeft);
        Kit.Raised(g, win, 0.3, 0.6);
        Part(g, Caption);
        Part(g, MenuBar);

        // The banner is drawn outside Part, so an exception here leaves Render instead of being
        // caught and reported.
        g.DrawImage(Kit.Image("banner.png"), new Rect(5, 61, 632, 124));

        Part(g, Body);
        Part(g, StatusBar);

        // The drop-down is drawn last so it covers the body, and its rows are the last regions
        // added, which gives them priority in HitAt.
        if (this.OpenMenu != null)
        {
            Part(g, DropDown);
        }
    }

    // A part that throws is skipped instead of unwinding the frame, so the other parts
    // still draw. Each kind of failure of each part is reported once.
    private static void Part(DrawingContext g, Action<DrawingContext> draw)
    {
        try
        {
            draw(g);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // For example, "Body" followed by "NullReferenceException". The same part failing with
            // a different exception type is reported again.
            string key = draw.Method.Name + e.GetType().Name;
            if (Reported.Add(key))
            {
                RenderError?.Invoke(draw.Method.Name, e);
                // The inner try keeps a logging failure from escaping the catch and undoing the
                // skip.
                try
                {
                    LauncherLog.Write($"Drawing {draw.Method.Name} failed: {e.GetType().Name}: {e.Message}");
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private void Caption(DrawingContext g)
    {
        var bar = Kit.Image("capstrip.png");
        // The source rectangle takes a one-pixel-wide, 30-high slice of the strip image and
        // stretches it across the whole bar.
        g.DrawImage(bar, new Rect(0, 0, 1, 30), new Rect(X0, Y0, WW, 30));
        g.DrawImage(Kit.Image("capicon.png"), new Rect(7, 6, 20, 20));
        Kit.Draw(g, this.state.Title, 15, true, Colors.White, 32, 8, 18, shadow: Kit.A(0, 0, 0, 0.55), sy: 1);

        // The drag region stops 60 short of the right edge, leaving the two buttons outside it.
        // They are also added later, so they would win in HitAt anyway.
        this.Hit(new Rect(X0, Y0, WW - 60, 30), "caption");
        // Both buttons are 26 wide, at 58 and 29 from the right of the client area, which leaves a
        // 3-point gap between them.
        foreach ((var file, var x, var id) in new (string, double, string)[]
            { ("capmin.png", WW - 58, "min"), ("capclose.png", WW - 29, "close") })
        {
            var r = new Rect(X0 + x, Y0 + 4, 26, 23);
            g.DrawImage(Kit.Image(file), r);
            this.Hit(r, id);
            if (this.hover == id)
            {
                // The tint appears only while hovered. It is weaker when the button is also the
                // one pressed.
                Kit.Fill(g, r.Deflate(2), Kit.S(Kit.A(255, 255, 255, this.pressed == id ? 0.04 : 0.1)));
            }
        }
    }

    private void MenuBar(DrawingContext g)
    {
        double top = Y0 + 30;

        Kit.Fill(g, X0, top + 25, WW, 1, Kit.S(Kit.A(0, 0, 0, 0.45)));
        Kit.Fill(g, X0, top + 26, WW, 1, Kit.S(Kit.A(255, 255, 255, 0.07)));

        double x = X0 + 4;
        foreach ((var id, var label) in new (string, string)[] { ("game", "Game"), ("help", "Help") })
        {
            // The title box is the label width plus 18, so the label, drawn at x + 9, sits with 9
            // points of padding on each side.
            double w = Kit.Width(label, 14, false) + 18;
            var r = new Rect(x, top + 2, w, 22);
            if (this.OpenMenu == id)
            {
                // The title sinks into the metal while its menu is open.
                Kit.Fill(g, r, Kit.S(Kit.A(0, 0, 0, 0.12)));
                Kit.Fill(g, r.X, r.Bottom - 1, r.Width, 1, Kit.S(Kit.A(255, 255, 255, 0.2)));
                Kit.Fill(g, r.Right - 1, r.Y, 1, r.Height, Kit.S(Kit.A(255, 255, 255, 0.2)));
                Kit.Fill(g, r.X, r.Y, r.Width, 1, Kit.S(Kit.A(0, 0, 0, 0.6)));
                Kit.Fill(g, r.X, r.Y, 1, r.Height, Kit.S(Kit.A(0, 0, 0, 0.6)));
            }

            Kit.Draw(g, label, 14, false, Kit.C("#e6eaf0"), x + 9, top + 2, 22);
            // The one-pixel line runs under the first character of the label only.
            double underline = Kit.Width(label[..1], 14, false, 0);
            Kit.Fill(g, x + 9, top + 19, underline, 1, Kit.S(Kit.C("#e6eaf0")));

            // The identifiers are "menu:game" and "menu:help". The input handlers strip the first
            // five characters to get the OpenMenu value.
            this.Hit(r, "menu:" + id);
            x += w;
        }

        double trayWidth = Kit.Width(this.state.Tray, 13, false);
        // The tray text is right-aligned 12 points inside the client area's right edge.
        Kit.Draw(g, this.state.Tray, 13, false, Kit.Muted, WW + X0 - trayWidth - 12, top, 26);
    }

    private void Body(DrawingContext g)
    {
        // The body starts below the banner, whose rectangle ends at 185.
        double y = Y0 + 200;

        // Any icon name not listed, including an empty one, falls back to the globe.
        string icon = this.state.Icon switch
        {
            "flag" => "px_flag_12.png",
            "gear" => "px_gear_12.png",
            "quit" => "px_quit_12.png",
            "dial" => "dial16_24.png",
            _ => "px_globe_12.png",
        };
        using (g.PushOpacity(this.state.IconDim ? 0.6 : 1))
        {
            // Names with the "px_" prefix go to Kit.Pixel; the rest are drawn as plain images.
            if (icon.StartsWith("px_", StringComparison.Ordinal))
            {
                Kit.Pixel(g, icon, new Rect(29, y + 2, 24, 24));
            }
            else g.DrawImage(Kit.Image(icon), new Rect(29, y + 2, 24, 24));
        }
        Kit.Draw(g, this.state.Heading, 17, true, Colors.White, 63, y, 28, null, 0, 1, 550, true);
        y += 31;

        // The using block disposes the layout once it is drawn. The following step of 48 leaves
        // room for the sub-text block.
        using (TextLayout sub = Kit.Text(this.state.Sub, 14, false, Kit.S("#c9d0db"), 584, 19, null, true, true, null, 2)) sub.Draw(g, new(29, y));
        y += 48;

        // (584 - 8) / 2 = 288, so two cells with an 8-point gap fill 584 points exactly. Cell i
        // starts at 29 + i * 296, and read-outs after the second are ignored.
        double cell = (584 - 8) / 2;
        for (int i = 0; i < 2 && i < this.state.ReadOuts.Length; i++)
        {
            var cellRect = new Rect(29 + i * (cell + 8), y, cell, 30);
            Kit.Fill(g, cellRect, Kit.S("#101318"));
            Kit.Sunken(g, cellRect);

            var ro = this.state.ReadOuts[i];
            const double pad = 10;
            double left = cellRect.X + pad, right = cellRect.Right - pad;
            // The read-out row: label, value and tail, each in its own colour and
            // clipped to the room that is left.
            if (ro.Label.Length > 0)
            {
                // The width that Kit.Draw returns moves the left edge on, plus an 8-point gap.
                // Each call's maximum width is the room still left, never below 1.
                left += Kit.Draw(g, ro.Label, 14, false, Kit.Muted, left, y, 30,
                    null, 0, 1, Math.Max(1, right - left), true) + 8;
            }
            // Unlike the label and the tail, the value is drawn even when empty, as long as some
            // room is left.
            if (left < right)
            {
                left += Kit.Draw(g, ro.Value, 14, true, Colors.White, left, y, 30,
                    null, 0, 1, Math.Max(1, right - left), true) + 8;
            }
            if (ro.Tail.Length > 0 && left < right)
            {
                Kit.Draw(g, ro.Tail, 14, false, Kit.Muted, left, y, 30,
                    null, 0, 1, Math.Max(1, right - left), true);
            }
        }
        y += 30;

        // With no bar, neither the track nor its spacing is added, and the section moves up.
        if (this.state.Bar is { } bar)
        {
            y += 12;
            var track = new Rect(30, y, 582, 30);
            Kit.Ring(g, track, Kit.C("#2d313b"), 1);
            Kit.Fill(g, track, Kit.S("#07090c"));
            Kit.Sunken(g, track);

            // Cells step 18 points apart and are 14 wide, so cell 31 ends at 5 + 31 * 18 + 14 =
            // 577, inside the 582-point track.
            for (int cellIdx = 0; cellIdx < 32; cellIdx++)
            {
                // For example, a sweep with SweepPhase 13 lights cells 13 to 17. Without a sweep,
                // Lit = 10 lights cells 0 to 9.
                bool lit = bar.Sweep ? cellIdx >= SweepPhase && cellIdx < SweepPhase + 5 : cellIdx < bar.Lit;
                if (!lit)
                {
                    continue;
                }
                var block = new Rect(track.X + 5 + cellIdx * 18, y + 5, 14, 20);
                g.FillRectangle(bar.Stopped ? Kit.BlockStopped : Kit.Block, block);
                var edge = Kit.S(Kit.A(10, 15, 24, 0.6));
                Kit.Fill(g, block.X, block.Y, 14, 1, edge);
                Kit.Fill(g, block.X, block.Bottom - 1, 14, 1, edge);
                Kit.Fill(g, block.X, block.Y + 1, 1, 18, edge);
                Kit.Fill(g, block.Right - 1, block.Y + 1, 1, 18, edge);
            }
            y += 36;
            // The detail line is clipped to the 584-point body width.
            Kit.Draw(g, bar.Detail, 13, false, Kit.Muted, 29, y - 1, 19, null, 0, 1, 584, true);
            y += 19;
        }

        if (this.state.Section.Length > 0)
        {
            y += 10;
            // The section label's width places the etched rule 7 points past the text. The rule is
            // two lines, dark over light, running to 613.
            double sectionWidth = Kit.Draw(g, this.state.Section, 12, true, Kit.Muted, 28, y, 22) - 1;

            double ruleX = 29 + sectionWidth + 7;
            Kit.Fill(g, ruleX, y + 10, 613 - ruleX, 1, Kit.S(Kit.A(0, 0, 0, 0.6)));
            Kit.Fill(g, ruleX, y + 11, 613 - ruleX, 1, Kit.S(Kit.A(255, 255, 255, 0.12)));
            y += 24;

            // The pane takes whatever height is left down to 531, which leaves room for the footer
            // at 543.
            this.Pane(g, new Rect(29, y, 584, 531 - y));
        }

        this.Footer(g, 543);
    }

    private void Pane(DrawingContext g, Rect pane)
    {
        Kit.Fill(g, pane, Kit.S("#14171d"));
        Kit.Sunken(g, pane);

        // The text area is inset 12 points on each side, 7 at the top and 6 at the bottom.
        var content = new Rect(pane.X + 12, pane.Y + 7, pane.Width - 24, pane.Height - 13);
        (var lines, double total) = Layout(content.Width);
        // The half-point tolerance keeps rounding from raising a scroll bar over text that fits.
        bool overflows = total > content.Height + 0.5;
        bool scrolled = overflows || this.state.ScrollBar;
        if (scrolled)
        {
            // Narrowing by 18 for the bar changes the wrapping, so the first layouts are disposed
            // and the notes are measured again. With ScrollBar set but no overflow, the arrows
            // appear without a thumb.
            content = content.WithWidth(pane.Width - 24 - 18);
            lines.ForEach(l => l.Layout.Dispose());
            (lines, total) = Layout(content.Width);
            overflows = total > content.Height + 0.5;
        }

        // Stores this frame's heights and clamps again, because the width change or new notes may
        // have shrunk the scroll range.
        this.paneTextHeight = total;
        this.paneInnerHeight = content.Height;
        this.ClampScroll();

        // Drawing starts above the content top by the scroll offset.
        double py = content.Y - this.scroll;

        double foot = pane.Bottom - 4;
        foreach ((var layout, double height) in lines)
        {
            double ly = py;
            foreach (var line in layout.TextLines)
            {
                // Only lines that fit whole between the pane's top and its foot are drawn. Partly
                // visible lines are skipped rather than clipped.
                if (ly >= pane.Y + 2 - 0.5 && ly + line.Height <= foot + 0.5)
                {
                    line.Draw(g, new Point(content.X, ly));
                }
                ly += line.Height;
            }
            // The 6-point gap between notes matches the gap that Layout adds to the total.
            py += height + 6;
            // Layouts are built anew every frame and disposed as soon as their lines are drawn.
            layout.Dispose();
        }

        if (!scrolled)
        {
            return;
        }

        // The bar is 18 points wide and runs the full height of the pane along its right edge.
        var bar = new Rect(pane.Right - 18, pane.Y, 18, pane.Height);
        Checker(g, bar);
        Kit.Fill(g, bar.X, bar.Y, 18, 1, Kit.S(Kit.A(0, 0, 0, 0.6)));
        Kit.Fill(g, bar.X, bar.Y, 1, bar.Height, Kit.S(Kit.A(0, 0, 0, 0.6)));

        var up = new Rect(bar.X, bar.Y, 18, 18);
        var down = new Rect(bar.X, bar.Bottom - 18, 18, 18);
        foreach ((var rect, bool flip, string id) in new (Rect, bool, string)[]
            { (up, false, "scroll-up"), (down, true, "scroll-down") })
        {
            g.FillRectangle(Kit.MetalButton, rect);
            Kit.Ring(g, rect.Deflate(1), Kit.C("#0a0b0e"), 1);
            Kit.Raised(g, rect.Deflate(1), 0.34, 0.55);
            Arrow(g, rect, flip);
            this.Hit(rect, id);
        }

        if (!overflows)
        {
            return;
        }

        // The track lies between the two arrow buttons, with a one-point gap at each end.
        var track = new Rect(bar.X, up.Bottom + 1, 18, down.Y - up.Bottom - 2);
        // The thumb is sized by the visible fraction, with a minimum of 16. It is placed by scroll
        // / room along the free track. For example, a 200-point track, 150 visible and 600 total
        // gives a 50-point thumb, and scroll 225 of 450 puts it 75 points down.
        double thumbHeight = Math.Max(16, track.Height * content.Height / total);
        double room = Math.Max(1, total - content.Height);
        var thumb = new Rect(bar.X, track.Y + (track.Height - thumbHeight) * this.scroll / room, 18, thumbHeight);
        g.FillRectangle(Kit.MetalButton, thumb);
        Kit.Ring(g, thumb.Deflate(1), Kit.C("#0a0b0e"), 1);
        Kit.Raised(g, thumb.Deflate(1), 0.34, 0.55);

        // The regions above and below the thumb page up and down. The thumb has no region of its
        // own, so a press on it hits nothing.
        this.Hit(new Rect(track.X, track.Y, 18, thumb.Y - track.Y), "scroll-pageup");
        this.Hit(new Rect(track.X, thumb.Bottom, 18, track.Bottom - thumb.Bottom), "scroll-pagedown");
        // The pane stops at the scroll bar, so the arrows and the channel still take the pointer.
        this.Hit(pane.WithWidth(pane.Width - 18), "pane");
    }

    // The scroll channel: a one-pixel checker of two greys.
    private static void Checker(DrawingContext g, Rect r)
    {
        Kit.Fill(g, r, Kit.S("#2a2e36"));
        var dark = Kit.S("#3a3f49");
        for (double py = r.Y; py < r.Bottom; py++)
        {
            // Each row starts one pixel further in than the row before, and every second pixel is
            // filled, which gives the checker pattern.
            for (double px = r.X + (int)(py - r.Y) % 2; px < r.Right; px += 2)
            {
                Kit.Fill(g, px, py, 1, 1, dark);
            }
        }
    }

    // A five-row triangle pointing up, or down when flipped.
    private static void Arrow(DrawingContext g, Rect r, bool down)
    {
        var white = Kit.S(Kit.Ink);
        for (int row = 0; row < 5; row++)
        {
            int width = 1 + 2 * row;
            // Rows widen from 1 to 9 pixels. Flipping draws row 0 at r.Y + 10, so the point faces
            // down.
            double y = down ? r.Y + 6 + (4 - row) : r.Y + 6 + row;
            // Each row is centred near r.X + 9.5. Row 4 spans r.X + 5 to r.X + 14.
            Kit.Fill(g, r.X + 9 - row, y, width, 1, white);
        }
    }

    // A note is one string: an optional number in bold accent, an optional key in bold
    // white, then the plain text, so the wrap sees a single run of text.
    private static (string Text, IReadOnlyList<ValueSpan<TextRunProperties>> Spans) Compose(Para p)
    {
        var spans = new List<ValueSpan<TextRunProperties>>();
        string prefix = "";

        // A positive number becomes, for example, "3." in bold accent, followed by spaces that pad
        // it toward 18 points. If "3." were 12 wide and a space 4, the count would be round(6 / 4)
        // = 2, and never less than 1.
        if (p.Number > 0)
        {
            string num = p.Number + ".";
            prefix = num;
            spans.Add(new(0, num.Length, Kit.Run(14, true, Kit.AccHi)));
            int spaces = Math.Max(1, (int)Math.Round((18 - Kit.Width(num, 14, true)) / Kit.Width(" ", 14, false)));
            prefix += new string(' ', spaces);
        }
        if (p.Key.Length > 0)
        {
            // A colon follows the key only when there is no number.
            string key = p.Number > 0 ? p.Key : p.Key + ":";
            // The key's span starts after the number and its padding, so the span offsets line up
            // with the composed string.
            spans.Add(new(prefix.Length, key.Length, Kit.Run(14, true, Colors.White)));
            // A space separates the key from the text only when there is text.
            prefix += key + (p.Text.Length > 0 ? " " : "");
        }

        return (prefix + p.Text, spans);
    }

    // The skip checkbox and the window's own buttons.
    private void Footer(DrawingContext g, double y)
    {
        var box = new Rect(29, y + 10, 18, 18);
        Kit.Fill(g, box, Kit.S("#101318"));
        Kit.Sunken(g, box);
        // The check mark is two strokes of a 2-point pen inside the 18-point box.
        if (this.state.Skip)
        {
            var pen = new Pen(Kit.S("#e8eef6"), 2);
            g.DrawLine(pen, new(box.X + 4.5, box.Y + 9), new(box.X + 7.5, box.Y + 12.5));
            g.DrawLine(pen, new(box.X + 7, box.Y + 12.5), new(box.X + 13.5, box.Y + 4));
        }
        double skipWidth = Kit.Draw(g, "Skip this window when up to date", 14, false,
            this.state.SkipEnabled ? Kit.Ink : Kit.C("#808897"), 55, y, 38);
        // The region covers the box and the label. When SkipEnabled is false, HitAt returns ""
        // over it, so the click does nothing.
        this.Hit(new Rect(29, y + 6, 26 + skipWidth, 26), "skip", this.state.SkipEnabled);

        // The main button is at least 168 wide and the others at least 112, or wider when the
        // label plus 40 needs more.
        var widths = this.state.Buttons.Select(b =>
            Math.Max(b.Main ? 168.0 : 112.0, Kit.Width(b.Label, 15, b.Main) + 40)).ToArray();
        double gap = 10;
        double total = widths.Sum() + gap * Math.Max(0, widths.Length - 1);
        // The buttons sit flush right, but never over the checkbox label.
        double x = Math.Max(613 - total, 55 + skipWidth + 20);
        for (int i = 0; i < this.state.Buttons.Length; i++)
        {
            var b = this.state.Buttons[i];
            Pill(g, new Rect(x, y, widths[i], 38), b);
            x += widths[i] + gap;
        }
    }

    // A footer button: the main one on its own face with a dark halo, the others on metal.
    private void Pill(DrawingContext g, Rect r, Btn b)
    {
        // The button looks held only while the pointer is still over the button it pressed, and
        // only when the button is enabled.
        bool isPressed = this.pressed == b.Id && this.hover == b.Id && b.Enabled;

        if (b.Main)
        {
            Kit.Ring(g, r, Kit.A(0, 0, 0, 0.45), 2);
            Kit.Ring(g, r, Kit.C("#0a0b0e"), 1);
            g.FillRectangle(Kit.DefaultButton, r);
            Kit.Raised(g, r, 0.4, 0.45);
        }
        else
        {
            Kit.Ring(g, r, Kit.C("#0a0b0e"), 1);
            g.FillRectangle(isPressed ? Kit.MetalButtonDown : Kit.MetalButton, r);
            Kit.Raised(g, r, 0.34, 0.55);
        }

        if (isPressed && b.Main)
        {
            Kit.Fill(g, r, Kit.S(Kit.A(0, 0, 0, 0.12)));
        }
        else if (this.hover == b.Id && b.Enabled)
        {
            Kit.Fill(g, r.Deflate(1), Kit.S(Kit.A(255, 255, 255, 0.07)));
        }

        // The label drops one pixel right and down while the button is held.
        double width = Kit.Width(b.Label, 15, b.Main);
        // The label's left edge is rounded to a whole point so the text lands on pixel boundaries.
        double x = Math.Round(r.X + (r.Width - width) / 2);
        double shift = isPressed ? 1 : 0;
        Color lit, shade;
        if (b.Main)
        {
            lit = b.Enabled ? Colors.White : Kit.C("#4a6a92");
            shade = b.Enabled ? Kit.A(0, 0, 0, 0.5) : Kit.A(255, 255, 255, 0.12);
        }
        else
        {
            lit = b.Enabled ? Kit.C("#eef1f6") : Kit.C("#808897");
            shade = Kit.A(0, 0, 0, b.Enabled ? 0.5 : 0.6);
        }
        Kit.Draw(g, b.Label, 15, b.Main, lit, x + shift, r.Y + shift, r.Height, shade);

        if (b.Focus)
        {
            // The dotted ring marks the button flagged as focused in the state; this control does
            // not track that focus itself.
            Kit.Dotted(g, r.Deflate(4), Colors.White);
        }

        // A disabled button still adds its region, so HitAt returns "" over it and a press there
        // does nothing.
        this.Hit(r, b.Id, b.Enabled);
    }

    // Three recessed panes: the left status, a stretching middle one, and the right one
    // with its light.
    private void StatusBar(DrawingContext g)
    {
        // The bar is 24 points tall, 598 below the top of the client area, and sits 4 points in
        // from each side.
        double top = Y0 + 598;
        double left = X0 + 4;
        double right = X0 + WW - 4;
        double c1 = Kit.Width(this.state.Status1, 13, false) + 16;
        bool lit = this.state.Led != Led.None;
        // When the light is shown, the right pane grows by 16 to make room for the 10-point bulb
        // and its gap.
        double c3 = Kit.Width(this.state.Status3, 13, false) + 16 + (lit ? 16 : 0);
        // The middle pane gets the width the outer two leave, less the two 3-point gaps between
        // the panes.
        double c2 = right - left - c1 - c3 - 6;

        var pane1 = new Rect(left, top, c1, 24);
        var pane2 = new Rect(left + c1 + 3, top, c2, 24);
        var pane3 = new Rect(pane2.Right + 3, top, c3, 24);
        foreach (var rect in new[] { pane1, pane2, pane3 })
        {
            Kit.Thin(g, rect);
        }

        var text = Kit.C("#cdd3dd");
        Kit.Draw(g, this.state.Status1, 13, false, text, pane1.X + 8, top, 24);
        Kit.Draw(g, this.state.Status2, 13, false, text, pane2.X + 8, top, 24, null, 0, 1, Math.Max(1, pane2.Width - 16), true);

        double led = pane3.X + 8;
        if (lit)
        {
            // A radial gradient from a lit nucleus to a dark rim, and a one-pixel ring
            // around it.
            var (core, mid, rim) = this.state.Led switch
            {
                Led.Green => ("#eeffee", "#5ad06e", "#0b4a1a"),
                Led.Red => ("#ffffee", "#e8505c", "#5a0b12"),
                _ => ("#e6f9ff", "#56c6dc", "#0b4c5a"),
            };
            // The gradient's origin and centre sit up and to the left of the middle, which puts
            // the bright core off-centre.
            var glow = new RadialGradientBrush
            {
                GradientOrigin = new(0.35, 0.3, RelativeUnit.Relative),
                Center = new(0.35, 0.3, RelativeUnit.Relative),
                RadiusX = new(0.75, RelativeUnit.Relative),
                RadiusY = new(0.75, RelativeUnit.Relative),
            };
            glow.GradientStops.Add(new(Kit.C(core), 0));
            glow.GradientStops.Add(new(Kit.C(mid), 0.45));
            glow.GradientStops.Add(new(Kit.C(rim), 1));
            var bulb = new Rect(led, top + 7, 10, 10);
            // The bulb is a 5-radius circle centred in a 10-point square, 7 points below the bar's
            // top. The status text moves 16 to the right after it.
            g.DrawEllipse(glow, new Pen(Kit.S(Kit.A(0, 0, 0, 0.6))), bulb.Center, 5, 5);
            led += 16;
        }
        Kit.Draw(g, this.state.Status3, 13, false, text, led, top, 24);
    }

    // The entries of the open drop-down.
    private MenuEntry[] Items => this.OpenMenu == "help" ? this.state.HelpMenu : this.state.GameMenu;

    private Rect MenuBox()
    {
        // Separators, which are entries with an empty Id, count toward the height but not the
        // width.
        var items = this.Items;
        // At least 270 wide, or as wide as the widest label and its key.
        double width = 270;
        foreach (var item in items)
        {
            if (item.Id.Length > 0)
            {
                // The width is 26 for the label offset, plus the label, plus 24 and the key width
                // when there is a key, plus a 12-point right margin and 6 for the 3-point row
                // inset on each side.
                width = Math.Max(width, 26 + Kit.Width(item.Label, 14, false) + (item.Key.Length > 0 ? 24 + Kit.Width(item.Key, 14, false) : 0) + 12 + 6);
            }
        }

        double height = 6;
        foreach (var item in items)
        {
            // For example, three entries and one separator give 6 + 78 + 8 = 92.
            height += item.Id.Length == 0 ? 8 : 26;
        }

        // The Help drop-down starts under its title, which is offset by the Game title's width
        // computed the same way as in MenuBar. The top, Y0 + 54, is where the title boxes end.
        double indent = this.OpenMenu == "help" ? Kit.Width("Game", 14, false) + 18 : 0;
        return new(X0 + 4 + indent, Y0 + 54, width, height);
    }

    private void DropDown(DrawingContext g)
    {
        var r = this.MenuBox();

        // A soft shadow down and to the right, eight stacked translucent layers.
        for (int i = 7; i >= 0; i--)
        {
            // Layers from i = 7 down to 0 are each offset by (4 - i, 6 - i) and grown by 2i. Where
            // they overlap the translucent fills build up, so the shadow darkens toward the box.
            Kit.Fill(g, new Rect(r.X + 4 - i, r.Y + 6 - i, r.Width + 2 * i, r.Height + 2 * i), Kit.S(Kit.A(0, 0, 0, 0.055)));
        }

        Kit.Ring(g, r, Kit.C("#07080b"), 1);
        Kit.MetalFill(g, r, r.TopLeft);
        Kit.Raised(g, r, 0.34, 0.55);

        double y = r.Y + 3;
        int at = 0;
        foreach (var item in this.Items)
        {
            // Separators still advance the index, so it stays equal to the entry's position in
            // Items, which MenuHover and the "item:" regions rely on.
            if (item.Id.Length == 0)
            {
                Kit.Fill(g, r.X + 3 + 4, y + 3, r.Width - 14, 1, Kit.S(Kit.A(0, 0, 0, 0.6)));
                Kit.Fill(g, r.X + 3 + 4, y + 4, r.Width - 14, 1, Kit.S(Kit.A(255, 255, 255, 0.14)));
                y += 8;
                at++;
                continue;
            }

            var row = new Rect(r.X + 3, y, r.Width - 6, 26);
            // A disabled entry is never highlighted, even when MenuHover points at it.
            bool highlighted = at == this.MenuHover && item.Enabled;
            if (highlighted)
            {
                Kit.Fill(g, row, Kit.S(Kit.Acc));
            }

            var color = !item.Enabled ? Kit.C("#808897") : highlighted ? Colors.White : Kit.Ink;
            Kit.Draw(g, item.Label, 14, false, color, row.X + 26, y, 26);
            if (item.Key.Length > 0)
            {
                double keyw = Kit.Width(item.Key, 14, false);
                Kit.Draw(g, item.Key, 14, false, highlighted ? Kit.C("#e8eef6") : Kit.Muted, row.Right - 12 - keyw, y, 26);
            }
            // The number in the region identifier is the entry's index in Items, so the handlers
            // can look the entry up again.
            this.Hit(row, "item:" + at, item.Enabled);

            y += 26;
            at++;
        }
    }

    private void Hit(Rect r, string id, bool enabled = true) => this.hits.Add((r, id, enabled));

    /// <summary>
    /// The last region added wins. The method returns the identifier when enabled, "" when disabled
    /// and null when nothing is hit, and callers treat "" and null differently.
    /// </summary>
    private string? HitAt(Point p)
    {
        for (int i = this.hits.Count - 1; i >= 0; i--)
        {
            if (this.hits[i].Rect.Contains(p))
            {
                return this.hits[i].Enabled ? this.hits[i].Id : "";
            }
        }

        return null;
    }

    // --- input ---------------------------------------------------------------

    /// <inheritdoc />
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Hit testing uses the regions from the most recent render, not the current state.
        string? hit = this.HitAt(e.GetPosition(this));

        if (this.OpenMenu != null)
        {
            // Hovering an entry lights it. A disabled entry hits as "", so it leaves MenuHover
            // unchanged.
            if (hit != null && hit.StartsWith("item:"))
            {
                this.MenuHover = int.Parse(hit[5..]);
            }
            else if (hit is "menu:game" or "menu:help" && hit[5..] != this.OpenMenu)
            {
                this.OpenMenu = hit[5..];
                this.MenuHover = -1;
            }
        }

        // Redraws only when the hovered identifier changes, which keeps pointer moves cheap.
        if (hit != this.hover)
        {
            this.hover = hit;
            this.InvalidateVisual();
        }
    }

    /// <inheritdoc />
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        this.hover = null;
        this.InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Takes focus on every press so that later keys, such as the ones passed to MenuKey,
        // arrive here.
        this.Focus();

        var p = e.GetCurrentPoint(this);
        // Only the left button acts; other buttons only take focus.
        if (!p.Properties.IsLeftButtonPressed)
        {
            return;
        }

        string? hit = this.HitAt(e.GetPosition(this));

        // A press on the title bar closes any menu and starts a drag.
        if (hit == "caption")
        {
            this.CloseMenu();
            this.DragCaption?.Invoke(e);
            return;
        }

        // The menu titles are tracked: pressing one rolls it out.
        if (hit is "menu:game" or "menu:help")
        {
            // Pressing the title of the menu that is already open closes it.
            this.ShowMenu(this.OpenMenu == hit[5..] ? null : hit[5..]);
            return;
        }

        // A press anywhere else rolls the menu back up, and then takes effect as well.
        if (this.OpenMenu != null && !(hit?.StartsWith("item:") ?? false))
        {
            this.CloseMenu();
            if (hit is null or "")
            {
                return;
            }
        }

        // The arrows scroll by one row, the channel by a page less one row.
        if (hit is "scroll-up" or "scroll-down" or "scroll-pageup" or "scroll-pagedown")
        {
            // 19 matches the line height used to lay out the notes. A page is the visible height
            // less one line, so 200 visible points scroll 181 per page press.
            double amount = hit switch
            {
                "scroll-up" => -19,
                "scroll-down" => 19,
                "scroll-pageup" => -this.paneInnerHeight + 19,
                _ => this.paneInnerHeight - 19,
            };
            // Scroll presses act at once and never set pressed, so the release that follows does
            // nothing.
            this.ScrollNotes(amount);
            return;
        }

        // Remembers the press, even on nothing or a disabled region, so the release can check that
        // it ends on the same region.
        this.pressed = hit;
        this.InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        string? hit = this.HitAt(e.GetPosition(this));
        string? pressed = this.pressed;
        this.pressed = null;
        this.InvalidateVisual();

        // Releases on nothing or on a disabled region do nothing. For other regions the release
        // must match the press, except for menu entries, so a user can press a title, drag onto an
        // entry and let go to choose it.
        if (hit is null || hit.Length == 0 || (hit != pressed && !hit.StartsWith("item:")))
        {
            return;
        }

        if (hit.StartsWith("item:"))
        {
            // The index refers to the menu open right now. The menu closes before Command is
            // raised, so the handler sees it closed.
            var item = this.Items[int.Parse(hit[5..])];
            this.CloseMenu();
            this.Command?.Invoke(item.Id);
            return;
        }

        // The pane and the caption are regions for hit testing only and never produce a command.
        if (hit is "pane" or "caption")
        {
            return;
        }

        this.Command?.Invoke(hit);
    }

    /// <inheritdoc />
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // One notch scrolls three rows.
        this.ScrollNotes(-e.Delta.Y * 57);
        e.Handled = true;
    }

    // --- menus ---------------------------------------------------------------

    /// <summary>Closes any open drop-down.</summary>
    public void CloseMenu()
    {
        // The early return avoids a redraw when nothing is open.
        if (this.OpenMenu == null)
        {
            return;
        }
        this.OpenMenu = null;
        this.MenuHover = -1;
        this.InvalidateVisual();
    }

    /// <summary>Handles a key while a drop-down is open. Returns <c>false</c> when none
    /// is open, and otherwise takes every key.</summary>
    public bool MenuKey(Key key)
    {
        if (this.OpenMenu == null)
        {
            return false;
        }
        var items = this.Items;
        // Moves around the list in the given direction, wrapping, and skips separators and
        // disabled entries. It makes at most one full lap and returns -1 when no entry can be
        // chosen. For example, with four entries, stepping down from 3 goes to 0.
        int Step(int from, int dir)
        {
            for (int i = 0; i < items.Length; i++)
            {
                from = (from + dir + items.Length) % items.Length;
                if (items[from].Id.Length > 0 && items[from].Enabled)
                {
                    return from;
                }
            }
            return -1;
        }

        switch (key)
        {
            case Key.Escape:
                this.CloseMenu();
                return true;
            case Key.Down:
                // From no highlight, stepping down starts at -1 and lands on the first selectable
                // entry. Stepping up starts past the end and lands on the last one.
                this.MenuHover = Step(this.MenuHover < 0 ? -1 : this.MenuHover, 1);
                this.InvalidateVisual();
                return true;
            case Key.Up:
                this.MenuHover = Step(this.MenuHover < 0 ? items.Length : this.MenuHover, -1);
                this.InvalidateVisual();
                return true;
            case Key.Left or Key.Right:
                // Left and Right swap between the two menus and clear the highlight, because
                // ShowMenu is called with its default index of -1.
                this.ShowMenu(this.OpenMenu == "game" ? "help" : "game");
                return true;
            case Key.Enter or Key.Space:
                // The highlighted entry fires only when it is enabled.
                if (this.MenuHover >= 0 && this.MenuHover < items.Length && items[this.MenuHover].Enabled)
                {
                    string id = items[this.MenuHover].Id;
                    this.CloseMenu();
                    this.Command?.Invoke(id);
                }
                return true;
            default:
                // While a menu is open, every other key is consumed and does nothing.
                return true;
        }
    }

    /// <summary>
    /// Builds one layout per note at the given width, with a 19-point line height, and adds a
    /// 6-point gap between notes. Notes of 38 and 19 points give 38 + 6 + 19 = 63, and no notes
    /// give 0. The caller owns the layouts and must dispose them.
    /// </summary>
    private (List<(TextLayout Layout, double Height)> Lines, double Total) Layout(double width)
    {
        var lines = new List<(TextLayout, double)>();
        double total = 0;
        foreach (var p in this.state.Notes)
        {
            (var text, var spans) = Compose(p);
            var layout = Kit.Text(text, 14, false, Kit.S("#cdd3dd"), width, 19, spans, true, false, null, 0);
            lines.Add((layout, layout.Height));
            total += layout.Height + 6;
        }

        return (lines, total > 0 ? total - 6 : 0);
    }
}
