/*
 * Shows the operator license state in a modal WinForms dialog and, unless it is locked, takes an
 * activation key and passes it to Activation.ActivateAsync. The constructor places every control
 * at fixed pixel positions and pushes the lower part down when a test-server banner is shown.
 * RefreshLicense copies the Activation state into the labels and buttons, once during construction
 * and again after each completed activation call. ActivateCode validates the key, asks before
 * replacing an active license and disables the controls while the call runs. The busy flag it sets
 * is also read by the key box's TextChanged handler and by FormClosing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LicenseDialog : Form {
    /// <summary>
    /// locked removes the key entry controls. startAfter makes a confirmed activation close the
    /// dialog with DialogResult.OK.
    /// </summary>
    private readonly bool locked, startAfter;
    private readonly Label status, feedback, prompt;
    private readonly TextBox id, code;
    private readonly ActionButton copy, paste, submit, close;
    private readonly CheckBox show;
    /// <summary>
    /// busy is true only while ActivateCode awaits the server. active caches Activation.IsActive as
    /// of the last RefreshLicense.
    /// </summary>
    private bool busy, active;

    public LicenseDialog(bool locked, bool startAfter) {
        this.locked = locked; this.startAfter = startAfter;
        Text = Lang.T("DiagMost  ·  Лицензия оператора", "DiagMost  ·  Operator license");
        AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        ShowIcon = false; BackColor = Dm.White; Font = Dm.F(14); id = new TextBox(); code = new TextBox();
        copy = new ActionButton(Lang.T("Копировать ID", "Copy ID"), false);
        paste = new ActionButton(Lang.T("Вставить", "Paste"), false);
        submit = new ActionButton(Lang.T("Активировать", "Activate"), true);
        close = new ActionButton(Lang.T("Закрыть", "Close"), false);
        show = new CheckBox { Text = Lang.T("Показать код", "Show key"), BackColor = Dm.White, ForeColor = Dm.Muted };
        // keyTop is 60 below the header, or 94 when the 34-pixel test banner is added. bottom is
        // the button row, for example 60 + 300 = 360 when unlocked outside test mode, which gives
        // a client height of 426.
        int keyTop = Activation.IsTest ? 94 : 60, bottom = keyTop + (locked ? 170 : 300);
        ClientSize = new Size(584, bottom + 66);
        var header = new Surface { BackColor = Dm.Dark };
        Dm.Put(this, header, 0, 0, 584, 60);
        header.Paint += (object sender, PaintEventArgs e) => {
            Dm.T(e.Graphics, Lang.T("Лицензия оператора", "Operator license"), 21, 0, 345, 58, 21, Dm.White, true, false, false);
            Dm.T(e.Graphics, "DiagMost", 386, 0, 175, 58, 16, Dm.Yellow, true, true, false);
        };
        if (Activation.IsTest) {
            var test = Caption(Lang.T("Локальный тестовый сервер  ·  Лицензии только для проверки",
                "Local test server  ·  Test licenses only"), 0, 60, 584, 34, 14, Dm.Amber, true);
            test.TextAlign = ContentAlignment.MiddleCenter;
            test.BackColor = Color.FromArgb(255, 246, 213);
        }
        status = Caption("", 22, keyTop + 10, 540, 32, 18, Dm.Ink, true);
        id.ReadOnly = true; id.AccessibleName = Lang.T("Идентификатор лицензии", "License ID");
        id.BackColor = Dm.White; id.ForeColor = Dm.Muted; id.Font = Dm.F(15, false, true);
        id.BorderStyle = BorderStyle.None; Dm.Put(this, id, 24, keyTop + 54, 380, 24);
        Dm.Put(this, copy, 416, keyTop + 44, 145, 36);
        // If another process holds the clipboard, SetText throws ExternalException, so the ID is
        // selected for the user to copy by hand instead.
        copy.Click += (object sender, EventArgs e) => {
            try {
                Clipboard.SetText(id.Text);
                copy.Text = Lang.T("Скопировано", "Copied");
            } catch (ExternalException) {
                id.Focus(); id.SelectAll();
                Notice(Lang.T("Буфер обмена занят. Скопируйте выделенный ID вручную.", "Clipboard busy. Copy the selected ID manually."), Dm.Bad);
            }
        };
        var divider = new Panel { BackColor = Dm.Line }; Dm.Put(this, divider, 23, keyTop + 96, 538, 1);
        // The feedback line sits under the divider when locked and under the key hint otherwise.
        // UseMnemonic is off so an ampersand in a server message shows as typed.
        feedback = Caption("", 22, keyTop + (locked ? 104 : 235), 540, 58, 14, Dm.Muted, false);
        feedback.UseMnemonic = false;
        // When locked, the key controls are never placed and prompt stays null, so RefreshLicense
        // checks locked before touching it.
        if (locked) Notice(Lang.T("Сеанс уже запущен или создаётся. Чтобы заменить лицензию, дождитесь окончания диагностики и закройте сеанс.",
            "A session is starting or in progress. To replace the license, wait for diagnostics to finish and close the session."), Dm.Muted);
        else {
            prompt = Caption("", 22, keyTop + 107, 360, 28, 15, Dm.Ink, true);
            Dm.Put(this, show, 435, keyTop + 108, 126, 26); show.CheckedChanged += (object sender, EventArgs e) => { code.UseSystemPasswordChar = !show.Checked; };
            var field = new Surface { BackColor = Dm.White };
            Dm.Put(this, field, 23, keyTop + 142, 410, 40);
            // The border turns amber while the key box has focus. The Enter and Leave handlers
            // invalidate the field so this repaints.
            field.Paint += (object sender, PaintEventArgs e) => Dm.Box(e.Graphics, 1, 1, 407, 37, Dm.White, code.Focused ? Dm.Amber : Dm.Line, 6);
            code.Font = Dm.F(16, false, true); code.AccessibleName = Lang.T("Код активации", "Activation key"); code.BorderStyle = BorderStyle.None; code.UseSystemPasswordChar = true;
            // 128 characters leaves room for hyphens and spaces around the 32 key digits, which
            // ActivateCode strips later.
            code.CharacterCasing = CharacterCasing.Upper; code.MaxLength = 128;
            code.Enter += delegate { field.Invalidate(); };
            code.Leave += delegate { field.Invalidate(); };
            // After a success AcceptButton points to Close, so typing a new key makes Enter submit
            // again. Changes made while busy are ignored.
            code.TextChanged += (object sender, EventArgs e) => { if (!busy && code.TextLength > 0) AcceptButton = submit; };
            Dm.Put(field, code, 10, 10, 390, 22); field.Click += (object sender, EventArgs e) => code.Focus();
            Dm.Put(this, paste, 443, keyTop + 142, 118, 40);
            paste.Click += (object sender, EventArgs e) => {
                try {
                    var value = Clipboard.GetText().Trim();
                    // Clipboard text that is empty or longer than MaxLength is rejected rather
                    // than truncated.
                    if (value.Length == 0 || value.Length > code.MaxLength) { Notice(Lang.T("Скопируйте только код активации и повторите вставку.", "Copy only the activation key and paste it again."), Dm.Bad); return; }
                    code.Text = value; code.Focus(); code.SelectionStart = code.TextLength;
                } catch (ExternalException) {
                    Notice(Lang.T("Буфер обмена занят. Попробуйте вставить код ещё раз.", "Clipboard busy. Try pasting the key again."), Dm.Bad);
                }
            };
            Caption(Lang.T("32 символа от 0 до 9 и от A до F. Можно вставить с дефисами.", "32 characters using 0–9 and A–F. You can paste the key with hyphens."), 22, keyTop + 186, 540, 26, 13, Dm.Muted, false);
            Dm.Put(this, submit, 274, bottom, 287, 42);
            submit.Click += async (object sender, EventArgs e) => await ActivateCode();
            AcceptButton = submit;
            Shown += delegate { code.Focus(); };
        }
        // Close sits on the right when it is the only button and on the left next to Activate
        // otherwise.
        Dm.Put(this, close, locked ? 410 : 23, bottom, 151, 42); close.DialogResult = DialogResult.Cancel; CancelButton = close;
        // Only closes started by the user are blocked while busy. Other close reasons, such as
        // Windows shutdown, still proceed.
        FormClosing += (object sender, FormClosingEventArgs e) => { if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        RefreshLicense();
        if (!locked) Notice(Lang.T("Лицензия привязывается к этому ПК и текущему профилю Windows.", "This license is linked to this PC and the current Windows profile."), Dm.Muted);
    }

    private Label Caption(string text, int x, int y, int width, int height, int size, Color color, bool bold = false) {
        var item = new Label { Text = text, Font = Dm.F(size, bold), ForeColor = color, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false };
        Dm.Put(this, item, x, y, width, height); return item;
    }

    private void Notice(string text, Color color) { feedback.ForeColor = color; feedback.Text = text; }

    private void RefreshLicense() {
        active = Activation.IsActive;
        status.Text = Activation.FormatStatus(true);
        status.ForeColor = active ? Dm.Green : Dm.Amber;
        string licenseId = Activation.LicenseId;
        // The ID can be copied only once a license ID exists. id.TabStop mirrors this, and
        // ActivateCode reads it later to restore copy.Enabled.
        copy.Enabled = !string.IsNullOrEmpty(licenseId);
        copy.Text = Lang.T("Копировать ID", "Copy ID");
        id.Text = copy.Enabled ? licenseId : Lang.T("ID появится после активации", "ID will appear after activation");
        id.TabStop = copy.Enabled;
        if (!locked) {
            prompt.Text = active ? Lang.T("Новый код активации", "New activation key") : Lang.T("Код активации", "Activation key");
            // startAfter takes priority over active when the button label is chosen.
            submit.Text = startAfter ? Lang.T("Активировать и создать сеанс", "Activate and create session") : active ? Lang.T("Заменить лицензию", "Replace license") : Lang.T("Активировать", "Activate");
        }
    }
    private async Task ActivateCode() {
        if (locked || busy) return;
        // Spaces and hyphens are removed before the check, so
        // "0123-4567-89AB-CDEF-0123-4567-89AB-CDEF" becomes 32 contiguous digits. The anchored
        // pattern rejects any other length or character.
        string cleaned = Regex.Replace(code.Text, "[\\s-]", "").ToUpperInvariant();
        if (!Regex.IsMatch(cleaned, "\\A[0-9A-F]{32}\\z")) {
            Notice(Lang.T("Проверьте код. Нужны 32 символа без учёта дефисов и пробелов.", "Check the key. It must contain 32 characters, excluding spaces and hyphens."), Dm.Bad);
            code.Focus(); code.SelectAll(); return;
        }
        // The confirmation appears only when a license is already active, and it defaults to No.
        if (active && MessageBox.Show(this, Lang.T("Использовать другую лицензию на этом ПК? Сроки двух лицензий не складываются.",
            "Use another license on this PC? Any remaining time on the current license will not carry over."), Lang.T("Замена лицензии", "Replace license"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Every input is disabled so the key cannot change and a second submit cannot start while
        // the server call is pending.
        busy = true; submit.Enabled = close.Enabled = code.Enabled = paste.Enabled = show.Enabled = copy.Enabled = false;
        Notice(Lang.T("Проверяем код на сервере…", "Verifying the key with the server…"), Dm.Muted); bool activated = false;
        try {
            await Activation.ActivateAsync(cleaned);
            // The dialog may have been disposed during the await. Returning here still runs the
            // finally block, which skips the controls when IsDisposed is true.
            if (IsDisposed) return;
            // The key and its undo buffer are cleared and masking is turned back on. Success is
            // then judged by the refreshed active state, not just by the call returning without an
            // exception.
            code.Clear(); code.ClearUndo(); show.Checked = false; RefreshLicense();
            activated = active;
            if (activated) Notice(Lang.T("Лицензия активирована. Теперь можно создавать сеансы.", "License activated. You can now create sessions."), Dm.Green);
            else Notice(Lang.T("Лицензия не подтверждена. Проверьте её состояние.", "Could not verify the license. Check its status."), Dm.Bad);
        } catch (Exception error) {
            if (IsDisposed) return;
            Notice(error.Message, Dm.Bad);
            // A message too long for the two-line feedback label is also shown in a message box.
            if (feedback.PreferredHeight > feedback.Height) MessageBox.Show(this, error.Message, Lang.T("Активация", "Activation"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            busy = false;
            if (!IsDisposed) {
                submit.Enabled = close.Enabled = code.Enabled = paste.Enabled = show.Enabled = true;
                // copy.Enabled is restored from id.TabStop, which RefreshLicense set for the
                // current license ID.
                copy.Enabled = id.TabStop;
            }
        }
        // If activation is confirmed and startAfter is set, the dialog closes. If only activation
        // is confirmed, focus and Enter move to Close. On failure the key is selected for
        // correction.
        if (activated && startAfter) DialogResult = DialogResult.OK;
        else if (activated) { AcceptButton = close; close.Focus(); }
        else { code.Focus(); code.SelectAll(); }
    }
}
