/*
 * Builds the window frame of a WinForms app: a self-painted flat button, a double-buffered panel,
 * and a base form with a dark header that holds a logo, a help button and a language menu above a
 * content panel. ActionButton keeps hover, mouse, Space-key and focus state in fields and draws
 * every look from them in one paint routine. Shell rebuilds the header captions whenever a
 * language preference is saved, and raises LanguageChanged only when the effective language flips.
 * RunWithUpdates wraps the message loop so that an installer queued by CloseForUpdate runs once
 * the form is gone.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Drawing = System.Drawing;

/// <summary>
/// The button paints itself completely, so each state change has to call Invalidate or the drawing
/// falls behind the state.
/// </summary>
internal sealed class ActionButton : Button
{
    /// <summary>
    /// These are plain fields, so setting them does not repaint; set them before showing the button
    /// or call Invalidate afterwards.
    /// </summary>
    public bool Accent, Danger;
    /// <summary>
    /// The pressed look is down or space; focus loss, capture loss and disabling clear these, so a
    /// button is never left drawn pressed.
    /// </summary>
    bool hover, down, nav, selected, space;
    /// <summary>
    /// BackColor is kept in step with Nav, although PaintButton fills the background itself.
    /// </summary>
    public bool Nav { get { return nav; } set { nav = value; BackColor = nav ? Dm.Dark : Dm.White; Invalidate(); } }
    public bool Selected
    {
        get { return selected; }
        set
        {
            if (selected == value) return;
            selected = value;
            Invalidate();
        }
    }
    public ActionButton(string text, bool accent = false)
    {
        Text = text;
        Accent = accent;
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Dm.F(14, true);
        UseVisualStyleBackColor = false;
        BackColor = Dm.White;
        SetStyle(ControlStyles.SupportsTransparentBackColor, false);
        // With Opaque nothing is erased beforehand, so PaintButton must fill the whole client
        // rectangle first.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button counts as a press.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // If capture moves away mid-press, MouseUp may never arrive, so down is cleared here.
        if (!Capture) down = false;
        Invalidate();
        base.OnMouseCaptureChanged(e);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space is tracked so the pressed look shows while the key is held, before the button
        // clicks on release.
        if (e.KeyCode == Keys.Space) { space = true; Invalidate(); }
        base.OnKeyDown(e);
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) { space = false; Invalidate(); }
        base.OnKeyUp(e);
    }
    protected override void OnLostFocus(EventArgs e) { space = down = false; Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e)
    {
        if (!Enabled) hover = down = space = false;
        Invalidate();
        base.OnEnabledChanged(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        PaintButton(e.Graphics, Focused && ShowFocusCues);
    }
    void PaintButton(Drawing.Graphics g, bool showFocus)
    {
        // A zero-size control paints nothing, which also keeps the rectangle sizes below from
        // going negative.
        if (Width <= 0 || Height <= 0) return;
        // Restoring in finally keeps the smoothing and text settings made here from leaking into
        // the caller's Graphics.
        GraphicsState state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush bg = new SolidBrush(Nav ? Dm.Dark : Dm.White)) g.FillRectangle(bg, ClientRectangle);
            bool pressed = Enabled && (down || space);
            Color text = Enabled ? (Danger ? Dm.Bad : Dm.Ink) : Drawing.Color.FromArgb(143, 150, 160);
            if (Nav)
            {
                // Navigation text brightens while the button is selected, hovered or pressed.
                if (Enabled) text = Selected || hover || pressed ? Dm.White : Dm.Pale;
                // The underline is inset 8 pixels on each side, so a width above 16 keeps it
                // positive; a 72-pixel button gets a 56-pixel bar along its bottom 3 rows.
                if (Selected && Width > 16)
                {
                    using (SolidBrush line = new SolidBrush(Dm.Yellow)) g.FillRectangle(line, 8, Height - 3, Width - 16, 3);
                }
            }
            else if (Width >= 5 && Height >= 5)
            {
                // The boxed style is only drawn when both sides are at least 5 pixels.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Fill is chosen disabled first, then accent pressed, hover or normal, then plain
                // pressed, hover or normal.
                Drawing.Color fill = !Enabled ? Dm.Bg : Accent ? (pressed ? Drawing.Color.Goldenrod
                                      : hover ? Drawing.Color.FromArgb(255, 207, 58) : Dm.Yellow)
                                  : pressed ? Dm.Line : hover ? Dm.Bg : Dm.White;
                // An enabled accent button uses its fill as border, so no outline shows.
                Drawing.Color border = Accent && Enabled ? fill : Dm.Line;
                // The last argument is capped at 7 and at half the shorter inner side: a 72×40
                // button gives 7, a 12-pixel-high one gives (12-3)/2 = 4.
                Dm.Box(g, 1, 1, Width - 3, Height - 3, fill, border,
                    Math.Min(7, (Math.Min(Width, Height) - 3) / 2));
            }
            g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush brush = new SolidBrush(text))
            using (StringFormat format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                // Text stays on one line and is cut with an ellipsis when it does not fit.
                g.DrawString(Text, Font, brush, ClientRectangle, format);
            }
            // The dotted focus frame is inset 5 pixels, so both sides must exceed 10 to keep it
            // positive.
            if (Enabled && showFocus && Width > 10 && Height > 10)
            {
                g.SmoothingMode = SmoothingMode.None;
                using (Pen pen = new Pen(text) { DashStyle = DashStyle.Dot }) g.DrawRectangle(pen, 5, 5, Width - 11, Height - 11);
            }
        }
        finally { g.Restore(state); }
    }
}

internal class Surface : Panel
{
    public Surface()
    {
        DoubleBuffered = true;
        BackColor = Dm.Bg;
        Font = Dm.F(14);
        ForeColor = Dm.Ink;
        TabStop = false;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Set before base.OnPaint, which raises Paint, so handlers such as the header's draw
        // smoothed.
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        base.OnPaint(e);
    }
}

internal class Shell : Form
{
    Action pendingInstaller;
    internal void RunWithUpdates()
    {
        // Blocks until the form closes.
        Application.Run(this);
        Action installer = pendingInstaller;
        // Cleared before running so the installer runs at most once.
        pendingInstaller = null;
        if (IsDisposed && installer != null) installer();
    }
    // The installer is queued only after the form has closed and been disposed.
    internal bool CloseForUpdate(Func<bool> busy, Action install)
    {
        // Refuses while disposing, when an install is already queued, or while the busy callback
        // reports work.
        if (IsDisposed || Disposing || pendingInstaller != null || busy()) return false;
        Close();
        // A FormClosing handler can cancel Close; then the form stays alive and nothing is queued.
        if (!IsDisposed) return false;
        pendingInstaller = install;
        return true;
    }
    readonly System.Windows.Forms.ToolTip guideTip = new System.Windows.Forms.ToolTip();
    Image logo;
    readonly ActionButton guide = new ActionButton("", false) { Nav = true };
    readonly ActionButton language = new ActionButton("", false) { Nav = true };
    readonly ContextMenuStrip languages = new ContextMenuStrip();
    internal event Action LanguageChanged;
    protected readonly Surface header = new Surface(), content = new Surface();
    /// <summary>
    /// Derived forms override this to block language changes while work is running.
    /// </summary>
    protected virtual bool Busy { get { return false; } }
    Action<string> openBrowser = delegate(string url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    };
    protected virtual bool OperatorGuide { get { return false; } }
    /// <summary>
    /// Each call adds the click handlers and three menu items again, so it is meant to run once per
    /// form.
    /// </summary>
    protected void AddGuide(int left, int width)
    {
        guide.Click += delegate { OpenGuide(); };
        Dm.Put(header, guide, left, 0, width, 64);
        // The 72-pixel language button sits directly right of the help button.
        Dm.Put(header, language, left + width, 0, 72, 64);
        languages.ShowImageMargin = false;
        languages.ShowCheckMargin = true;
        foreach (string value in new[] { "auto", "ru", "en" })
        {
            ToolStripMenuItem item = new ToolStripMenuItem { Tag = value };
            // Each item reads its own Tag, the preference string it stands for.
            item.Click += delegate { ChooseLanguage((string)item.Tag); };
            languages.Items.Add(item);
        }
        language.Click += delegate { languages.Show(language, 0, language.Height); };
        RefreshHeader();
    }
    void RefreshHeader()
    {
        // Shows the effective language, so with the automatic preference it still reads EN or RU.
        language.Text = Lang.English ? "EN ▾" : "RU ▾";
        language.AccessibleName = Lang.T("Язык / Language", "Language / Язык");
        guideTip.SetToolTip(language, language.AccessibleName);
        foreach (ToolStripMenuItem item in languages.Items)
        {
            string value = (string)item.Tag;
            // The check mark follows the saved preference, which can differ from the label above.
            item.Checked = value == Lang.Preference;
            item.Text = value == "ru" ? "Русский" : value == "en" ? "English"
                : Lang.T("Автоматически (Windows)", "Automatic (Windows)");
        }
        guide.Text = guide.AccessibleName = Lang.T("Справка", "Help");
        guide.AccessibleDescription = Lang.T("Открыть инструкцию для текущей вкладки в браузере (F1)",
            "Open the guide for the current tab in your browser (F1)");
        guideTip.SetToolTip(guide, guide.AccessibleDescription);
    }
    internal void ChooseLanguage(string preference)
    {
        if (Busy)
        {
            MessageBox.Show(this, Lang.T("Сменить язык можно после завершения сеанса или проверки адаптера.",
                "You can change the language after the session or adapter check ends."), language.AccessibleName);
            return;
        }
        // The effective language is compared before and after, because a new preference may not
        // change it.
        bool previous = Lang.English;
        try { Lang.Save(preference); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("Не удалось сохранить язык.", "Could not save your language preference.")
                + Environment.NewLine + ex.Message, language.AccessibleName);
            return;
        }
        // Refreshed even without a language change, because the check marks follow the preference.
        RefreshHeader();
        if (previous == Lang.English) return;
        if (LanguageChanged != null) LanguageChanged();
        // Repaints child controls as well, so text drawn in Paint handlers picks up the new
        // language.
        Invalidate(true);
    }
    void OpenGuide()
    {
        string url = "https://diagmost.evtario.ru/?lang=" + (Lang.English ? "en" : "ru")
            + (OperatorGuide ? "#operator" : "#help");
        // If launching fails, the address is shown in a message box so it can be opened manually.
        try { openBrowser(url); }
        catch (Exception)
        {
            MessageBox.Show(this, Lang.T("Не удалось открыть браузер. Перейдите по ссылке вручную.\r\n",
                "Could not open the browser. Open this address manually.\r\n") + url,
                Lang.T("Справка DiagMost", "DiagMost Help"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    protected override bool ProcessCmdKey(ref Message message, Keys keys)
    {
        // Handled at form level so F1 works whatever control has focus; returning true stops
        // further handling.
        if (keys != Keys.F1) return base.ProcessCmdKey(ref message, keys);
        OpenGuide();
        return true;
    }
    internal Shell(int width, bool standalone)
    {
        Text = standalone ? Lang.T("DiagMost  ·  Клиент", "DiagMost  ·  Client") : Lang.T("DiagMost  ·  Оператор", "DiagMost  ·  Operator");
        Icon = Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // The image is copied into a new Bitmap because an image from FromStream needs its stream
        // kept open; the copy lets both be disposed here.
        using (System.IO.Stream source = typeof(Shell).Assembly.GetManifestResourceStream("Brand.png"))
        using (Drawing.Image image = Drawing.Image.FromStream(source))
            logo = new Drawing.Bitmap(image);
        AutoScaleMode = AutoScaleMode.None;
        Font = Dm.F(14);
        BackColor = Dm.Bg;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Reflow dialogs with larger text/DPI on short screens rather than
        // clipping action controls below the display fold.
        Drawing.Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // A 900-wide form on a 1366×728 work area gets 900×650; on 800×600 it gets 778×552 while
        // children keep full size, so AutoScroll adds scrollbars.
        ClientSize = new Drawing.Size(Math.Min(width, area.Width - 22), Math.Min(650, area.Height - 48));
        AutoScroll = true;
        Dm.Put(this, header, 0, 0, width, 64);
        // The 64-pixel header and 586-pixel content add up to the 650-pixel height cap above.
        Dm.Put(this, content, 0, 64, width, 586);
        header.BackColor = Dm.Dark;
        header.Paint += delegate(object o, PaintEventArgs e)
        {
            Drawing.Graphics g = e.Graphics;
            g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(logo, 18, 9, 46, 46);
            Dm.T(g, "DiagMost", 73, 5, 174, 31, 23, Dm.White, true);
            Dm.T(g, "ZALVOZO Systems", 74, 34, 185, 20, 12, Dm.Pale);
        };
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            guideTip.Dispose();
            languages.Dispose();
            // Set to null after disposing so a second Dispose call does not touch it again.
            if (logo != null) { logo.Dispose(); logo = null; }
        }
        base.Dispose(disposing);
    }
}
