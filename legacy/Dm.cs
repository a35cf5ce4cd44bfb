/*
 * Supplies a shared palette, pixel-sized fonts, GDI+ drawing and text-formatting helpers, a
 * custom-painted button, a double-buffered panel and a base window. Dm is static and keeps no
 * state besides read-only colours and a culture; ActionButton and Shell draw through it, and Shell
 * lays out its panels with Dm.Put. Shell.RunWithUpdates runs the message loop and, after the
 * window is disposed, runs an installer that CloseForUpdate stored. The stored installer therefore
 * runs only if CloseForUpdate succeeds before Application.Run returns. The formatters treat
 * negative input as "no value" and return a dash.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Dm {
    public static readonly Color Ink = Color.FromArgb(25, 29, 35), Muted = Color.FromArgb(91, 101, 115), Line = Color.FromArgb(221, 226, 231);
    public static readonly Color Bg = Color.FromArgb(242, 244, 247), Yellow = Color.FromArgb(255, 193, 7), Dark = Color.FromArgb(17, 18, 20);
    public static readonly Color Green = Color.FromArgb(0, 119, 82), Bad = Color.FromArgb(179, 49, 36), Amber = Color.FromArgb(151, 87, 0);
    public static readonly Color White = Color.White, Pale = Color.FromArgb(191, 198, 206);
    /// <summary>
    /// Formats volts and sizes with this culture, so the decimal separator is a comma.
    /// </summary>
    public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Returns a new Font in pixel units on every call, and the caller owns it: T disposes its font
    /// after drawing, while ActionButton keeps the one it assigns.
    /// </summary>
    public static Font F(float n, bool bold = false, bool mono = false) { return new Font(mono ? "Consolas" : "Segoe UI", n, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); }
    /// <summary>
    /// Sets TabIndex to the child count before adding, so tab order follows the order in which
    /// controls are added.
    /// </summary>
    public static void Put(Control parent, Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); c.TabIndex = parent.Controls.Count; parent.Controls.Add(c); }
    /// <summary>
    /// Draws one line, vertically centred and cut with an ellipsis, and draws null text as empty.
    /// </summary>
    public static void T(Graphics g, string text, int x, int y, int w, int h, float size, Color color, bool bold = false, bool right = false, bool mono = false) {
        using (Font f = F(size, bold, mono)) using (var b = new SolidBrush(color)) using (var s = new StringFormat { Alignment = right ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter }) g.DrawString(text ?? "", f, b, new RectangleF(x, y, w, h), s);
    }
    public static void Rule(Graphics g, int x, int y, int w) { using (var p = new Pen(Line)) g.DrawLine(p, x, y, x + w, y); }
    /// <summary>
    /// Joins four quarter arcs clockwise from the top-left corner, each 2r across, so 2r must fit
    /// inside w and h; with r = 10 each arc spans 20 px. The caller disposes the path.
    /// </summary>
    public static GraphicsPath Round(int x, int y, int w, int h, int r) { var p = new GraphicsPath(); int d = r * 2; p.AddArc(x, y, d, d, 180, 90); p.AddArc(x + w - d, y, d, d, 270, 90); p.AddArc(x + w - d, y + h - d, d, d, 0, 90); p.AddArc(x, y + h - d, d, d, 90, 90); p.CloseFigure(); return p; }
    public static void Box(Graphics g, int x, int y, int w, int h, Color fill, Color edge, int radius = 10) {
        using (GraphicsPath p = Round(x, y, w, h, radius)) using (var b = new SolidBrush(fill)) using (var e = new Pen(edge)) { g.FillPath(b, p); g.DrawPath(e, p); }
    }
    /// <summary>
    /// Draws a 20 px halo at alpha 30 of 255 under a solid 10 px core, both centred on (x, y).
    /// </summary>
    public static void Dot(Graphics g, int x, int y, Color c) { using (var h = new SolidBrush(Color.FromArgb(30, c))) using (var d = new SolidBrush(c)) { g.FillEllipse(h, x - 10, y - 10, 20, 20); g.FillEllipse(d, x - 5, y - 5, 10, 10); } }
    /// <summary>
    /// Hours are not wrapped: 3725 gives 1, 62 % 60 = 2 and 5, so "01:02:05", and 90000 gives
    /// "25:00:00".
    /// </summary>
    public static string Time(long seconds) { return seconds < 0 ? "—" : string.Format("{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60); }
    /// <summary>
    /// Uses integer division, so 0 or 1 s reads as "just now", 125 s as 2 minutes and 7300 s as 2
    /// hours.
    /// </summary>
    public static string Age(long s) { return s < 0 ? "—" : (s <= 1 ? "только что" : (s < 60 ? s + " с назад" : (s < 3600 ? s / 60 + " мин назад" : s / 3600 + " ч назад"))); }
    /// <summary>
    /// 12345 mV becomes 12.345 and is shown as "12,345 В".
    /// </summary>
    public static string Volts(long mv) { return mv < 0 ? "—" : (mv / 1000.0).ToString("0.000", Ru) + " В"; }
    /// <summary>
    /// Switches units at 1024 and 1048576; for example, 1536 becomes 1.5, shown as "1,5 КБ".
    /// </summary>
    public static string SizeText(double size) { return size < 0 ? "—" : (size < 1024 ? size.ToString("0", Ru) + " Б" : (size < 1024.0 * 1024 ? (size / 1024).ToString("0.0", Ru) + " КБ" : (size / (1024.0 * 1024)).ToString("0.00", Ru) + " МБ")); }
    /// <summary>
    /// Outlines a 22×12 battery with a terminal stub at x + 25, a minus sign on the left and a plus
    /// sign centred at 15.5.
    /// </summary>
    public static void Battery(Graphics g, int x, int y, Color color) {
        using (var p = new Pen(color, 1.8f)) { g.DrawRectangle(p, x, y, 22, 12); g.DrawLine(p, x + 25, y + 3, x + 25, y + 9); g.DrawLine(p, x + 4, y + 6, x + 9, y + 6); g.DrawLine(p, x + 13, y + 6, x + 18, y + 6); g.DrawLine(p, x + 15.5f, y + 3.5f, x + 15.5f, y + 8.5f); }
    }
    /// <summary>
    /// If either value is negative there is no reading, and the text depends only on the pause
    /// flag. Otherwise a pause wins, and ages of 5 s or more get the stale prefix.
    /// </summary>
    public static string BatteryHint(long mv, long age, bool paused) { return mv < 0 || age < 0 ? (paused ? "Опрос на паузе" : "Нет измерений") : (paused ? "Пауза · " + Age(age) : (age >= 5 ? "Устарело · " : "Замер · ") + Age(age)); }
    public static void VoltPanel(Graphics g, int x, int y, int w, int h, long mv, long age, bool live, bool paused) {
        // Fresh needs a live link and both values non-negative, and stale means fresh but 5 s old
        // or older. Only fresh, non-stale readings are drawn in yellow.
        bool fresh = mv >= 0 && age >= 0 && live, stale = fresh && age >= 5;
        Box(g, x, y, w, h, Ink, Ink, 10);
        T(g, "Напряжение АКБ", x + 15, y + 8, w - 52, 22, 14, Pale, true, false, false);
        Battery(g, x + w - 45, y + 14, fresh && !stale ? Yellow : Pale);
        T(g, fresh ? Volts(mv) : "—  В", x + 13, y + 29, w - 18, 43, 30, fresh && !stale ? Yellow : White, true, false, false);
        // The hint turns yellow to flag a stale reading or a paused poll.
        T(g, live ? BatteryHint(mv, age, paused) : "Нет соединения", x + 15, y + h - 31, w - 23, 22, 13, stale || paused ? Yellow : Pale);
    }
}
/// <summary>
/// Paints itself completely with the Opaque style, so PaintButton must fill the whole client area.
/// hover, down and space hold the visual state that the mouse and key handlers keep in step.
/// </summary>
internal sealed class ActionButton : Button {
    public bool Accent, Danger; bool hover, down, nav, selected, space;
    /// <summary>
    /// The setter also changes BackColor so the surrounding area matches the dark or white fill.
    /// </summary>
    public bool Nav { get { return nav; } set { nav = value; BackColor = nav ? Dm.Dark : Dm.White; Invalidate(); } }
    public bool Selected { get { return selected; } set { if (selected != value) { selected = value; Invalidate(); } } }
    public ActionButton(string text, bool accent = false) {
        Text = text; Accent = accent; Cursor = Cursors.Hand; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Font = Dm.F(14, true); UseVisualStyleBackColor = false; BackColor = Dm.White;
        SetStyle(ControlStyles.SupportsTransparentBackColor, false);
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Losing mouse capture clears the pressed look, so the button does not stay pressed after
    /// capture moves elsewhere.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { if (!Capture) down = false; Invalidate(); base.OnMouseCaptureChanged(e); }
    /// <summary>
    /// The Space key counts as pressing, mirroring the mouse in PaintButton's active flag.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { space = true; Invalidate(); } base.OnKeyDown(e); }
    protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { space = false; Invalidate(); } base.OnKeyUp(e); }
    protected override void OnLostFocus(EventArgs e) { space = down = false; Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Disabling the button clears every transient state, so it comes back unhovered when
    /// re-enabled.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { if (!Enabled) hover = down = space = false; Invalidate(); base.OnEnabledChanged(e); }
    /// <summary>
    /// A focus rectangle is drawn only when the button has focus and the window shows focus cues.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { PaintButton(e.Graphics, Focused && ShowFocusCues); }
    void PaintButton(Graphics g, bool showFocus) {
        if (Width <= 0 || Height <= 0) return;
        // Saving and restoring the graphics state keeps the smoothing and text-hint changes from
        // reaching other painting.
        GraphicsState state = g.Save();
        try {
            g.SmoothingMode = SmoothingMode.None;
            using (var bg = new SolidBrush(Nav ? Dm.Dark : Dm.White)) g.FillRectangle(bg, ClientRectangle);
            bool active = Enabled && (down || space);
            Color color = Enabled ? (Danger ? Dm.Bad : Dm.Ink) : Color.FromArgb(143, 150, 160);
            if (Nav) {
                // Nav text is white when the button is selected, hovered or pressed, and pale
                // otherwise. A selected button also gets a 3 px yellow underline inset 8 px from
                // each side.
                if (Enabled) color = Selected || hover || active ? Dm.White : Dm.Pale;
                if (Selected && Width > 16) using (var yellow = new SolidBrush(Dm.Yellow)) g.FillRectangle(yellow, 8, Height - 3, Width - 16, 3);
            } else if (Width >= 5 && Height >= 5) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color fill = !Enabled ? Dm.Bg : (Accent ? (active ? Color.Goldenrod : (hover ? Color.FromArgb(255, 207, 58) : Dm.Yellow)) : (active ? Dm.Line : (hover ? Dm.Bg : Dm.White)));
                // The radius is capped so that 2r fits: a 40 px button gives (40 - 3) / 2 = 18,
                // capped to 7, and a 10 px button gives 3. Drawing from (1, 1) at size − 3 keeps
                // the pen edge inside the client area.
                Dm.Box(g, 1, 1, Width - 3, Height - 3, fill, Accent && Enabled ? fill : Dm.Line, Math.Min(7, (Math.Min(Width, Height) - 3) / 2));
            }
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var text = new SolidBrush(color))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(Text, Font, text, ClientRectangle, format);
            // The dotted focus rectangle sits 5 px inside the edges and uses the text colour.
            if (Enabled && showFocus && Width > 10 && Height > 10) {
                g.SmoothingMode = SmoothingMode.None;
                using (var focus = new Pen(color) { DashStyle = DashStyle.Dot }) g.DrawRectangle(focus, 5, 5, Width - 11, Height - 11);
            }
        } finally { g.Restore(state); }
    }
}
/// Панель с включённым двойным буфером и сглаживанием при отрисовке.
internal class Surface : Panel {
    public Surface() { DoubleBuffered = true; BackColor = Dm.Bg; Font = Dm.F(14); ForeColor = Dm.Ink; TabStop = false; }
    protected override void OnPaint(PaintEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; base.OnPaint(e); }
}
internal class Shell : Form {
    /// <summary>
    /// Set only by CloseForUpdate after a confirmed disposal; RunWithUpdates reads it once and
    /// clears it.
    /// </summary>
    Action pendingInstaller;
    readonly ToolTip guideTip = new ToolTip();
    readonly ActionButton guide = new ActionButton("Справка", false) { Nav = true, AccessibleName = "Справка" };
    Image logo; Action<string> openBrowser = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    /// Показывает окно и по закрытию выполняет запрошенную установку обновления.
    internal void RunWithUpdates() { Application.Run(this); Action done = pendingInstaller; pendingInstaller = null; if (IsDisposed && done != null) done(); }
    /// Закрывает окно только если нет операции, незавершённый съём данных не прерывается.
    /// При успехе установщик ждут как после кнопки закрытия; отказ оставляет окно без изменений.
    internal bool CloseForUpdate(Func<bool> busy, Action install) {
        // busy() is called only after the cheaper checks pass, and a second request is refused
        // while one is pending.
        if (IsDisposed || Disposing || pendingInstaller != null || busy()) return false;
        Close();
        // A closing handler can cancel Close; if the form is still alive, nothing is stored.
        if (!IsDisposed) return false;
        pendingInstaller = install;
        return true;
    }
    /// <summary>
    /// Copies the embedded image into a new Bitmap so the resource stream can be closed, since an
    /// Image from FromStream needs its stream to stay open.
    /// </summary>
    internal Shell(int width, bool standalone) {
        Text = standalone ? "DiagMost  ·  Клиент" : "DiagMost  ·  Оператор"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // PNG обязательно с PixelFormat32bppARGB: чужие 8-битные PNG отдают в
        // Image.FromStream индексированный Bitmap, а GDI+ не рисует такой
        // формат прозрачным (прямоугольник вместо значка).
        using (var stream = typeof(Shell).Assembly.GetManifestResourceStream("Brand.png"))
        using (var source = Image.FromStream(stream)) logo = new Bitmap(source);
        // Turning off auto-scaling with pixel fonts keeps the layout in fixed pixels.
        AutoScaleMode = AutoScaleMode.None; Font = Dm.F(14); BackColor = Dm.Bg;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // Clamps the client size to the working area of the screen under the cursor, less margins
        // of 22 and 48. The full layout is 650 px high (64 header plus 586 content), and
        // AutoScroll reaches any part cut off by the clamp.
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea; ClientSize = new Size(Math.Min(width, area.Width - 22), Math.Min(650, area.Height - 48));
        AutoScroll = true;
        Dm.Put(this, header, 0, 0, width, 64); Dm.Put(this, content, 0, 64, width, 586);
        header.BackColor = Dm.Dark;
        header.Paint += delegate(object o, PaintEventArgs e) { Graphics g = e.Graphics; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(logo, 18, 9, 46, 46); Dm.T(g, "DiagMost", 73, 5, 174, 31, 23, Dm.White, true, false, false); Dm.T(g, "ZALVOZO Systems", 74, 34, 185, 20, 12, Dm.Pale, false, false, false); };
    }
    /// <summary>
    /// Field initializers run before the constructor body, so the constructor can already place and
    /// paint these panels.
    /// </summary>
    protected readonly Surface header = new Surface(), content = new Surface();
    /// <summary>
    /// Subclasses override this to open the operator section of the guide.
    /// </summary>
    protected virtual bool OperatorGuide { get { return false; } }
    /// <summary>
    /// Places the guide nav button in the header at the given left edge, at the header's full 64 px
    /// height.
    /// </summary>
    protected void AddGuide(int left, int width) {
        guide.AccessibleDescription = "Открыть инструкцию для текущей вкладки в браузере (F1)";
        guideTip.SetToolTip(guide, guide.AccessibleDescription);
        guide.Click += delegate { OpenGuide(); };
        Dm.Put(header, guide, left, 0, width, 64);
    }
    void OpenGuide() {
        string url = OperatorGuide ? "https://docs.example/#operator" : "https://docs.example/#help";
        // On failure the address is shown in the message so the user can open it by hand.
        try { openBrowser(url); } catch (Exception) { MessageBox.Show(this, "Не удалось открыть браузер. Перейдите по ссылке вручную.\r\n" + url, "Справка DiagMost", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    /// <summary>
    /// Handles F1 at form level, before the focused control sees it, and returns true to consume
    /// it; other keys go through unchanged.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keys) { if (keys != Keys.F1) return base.ProcessCmdKey(ref message, keys); OpenGuide(); return true; }
    /// <summary>
    /// Disposes the tooltip and the copied logo only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) guideTip.Dispose(); if (disposing && logo != null) { logo.Dispose(); logo = null; } base.Dispose(disposing); }
}
