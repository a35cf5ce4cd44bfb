/*
 * A fixed-size dialog that shows the operator's license state. Unless it is built as locked, it
 * also lets the operator enter and submit an activation code. The constructor places every control
 * at absolute coordinates measured from statusY, then calls RefreshLicense to fill the status, ID
 * and button captions from Activation. ActivateCode cleans and checks the code and asks before
 * replacing an active license. It then awaits Activation.ActivateAsync with the inputs disabled
 * under the busy flag, and refreshes afterwards. Every message goes into the single feedback label
 * through Notice.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class LicenseDialog : Form {
	/// <summary>
	/// When true, no code-entry controls are created, so prompt stays null; every use of prompt or
	/// submit is guarded by !locked.
	/// </summary>
	private readonly bool locked;
	/// <summary>
	/// When true, a confirmed activation closes the dialog with DialogResult.OK instead of leaving
	/// it open.
	/// </summary>
	private readonly bool startAfter;
	private readonly Label status;
	private readonly Label feedback;
	private readonly Label prompt;
	private readonly TextBox id = new TextBox();
	private readonly TextBox code = new TextBox();
	private readonly ActionButton copy = new ActionButton("Копировать ID", false);
	private readonly ActionButton paste = new ActionButton("Вставить", false);
	private readonly ActionButton submit = new ActionButton("Активировать", true);
	private readonly ActionButton close = new ActionButton("Закрыть", false);
	private readonly CheckBox show = new CheckBox { Text = "Показать код", BackColor = Dm.White, ForeColor = Dm.Muted };
	/// <summary>
	/// True while ActivateAsync is pending. It blocks a second submission, cancels user closing,
	/// and keeps TextChanged from changing AcceptButton.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Cached Activation.IsActive from the last RefreshLicense; decides whether a replacement must
	/// be confirmed first.
	/// </summary>
	private bool active;

	public LicenseDialog(bool locked, bool startAfter) {
		this.locked = locked;
		this.startAfter = startAfter;
		Text = "DiagMost  ·  Лицензия оператора";
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MaximizeBox = MinimizeBox = ShowInTaskbar = false;
		ShowIcon = false;
		BackColor = Dm.White;
		Font = Dm.F(14);
		// With the test banner, statusY is 94 instead of 60. The action row then sits 170 below it
		// when locked and 300 below when not, e.g. 60 + 300 = 360, giving a client height of 426.
		int testOffset = Activation.IsTest ? 34 : 0;
		int statusY = 60 + testOffset;
		int actionY = statusY + (locked ? 170 : 300);
		ClientSize = new Size(584, actionY + 66);

		Surface header = new Surface { BackColor = Dm.Dark };
		Dm.Put(this, header, 0, 0, 584, 60);
		header.Paint += (sender, e) => {
			Dm.T(e.Graphics, "Лицензия оператора", 21, 0, 345, 58, 21, Dm.White, true);
			Dm.T(e.Graphics, "DiagMost", 386, 0, 175, 58, 16, Dm.Yellow, true, true);
		};

		if (Activation.IsTest) {
			Label testNotice = Caption(
				"Локальный тестовый сервер  ·  Лицензии только для проверки",
				0, 60, 584, 34, 14, Dm.Amber, true);
			testNotice.TextAlign = ContentAlignment.MiddleCenter;
			testNotice.BackColor = Color.FromArgb(255, 246, 213);
		}
		status = Caption("", 22, statusY + 10, 540, 32, 18, Dm.Ink, true);

		id.ReadOnly = true;
		id.AccessibleName = "Идентификатор лицензии";
		id.BackColor = Dm.White;
		id.ForeColor = Dm.Muted;
		id.Font = Dm.F(15, false, true);
		id.BorderStyle = BorderStyle.None;
		Dm.Put(this, id, 24, statusY + 54, 380, 24);
		Dm.Put(this, copy, 416, statusY + 44, 145, 36);
		copy.Click += (sender, e) => {
			try {
				Clipboard.SetText(id.Text);
				copy.Text = "Скопировано";
			} catch (ExternalException) {
				id.Focus();
				id.SelectAll();
				Notice("Буфер обмена занят. Скопируйте выделенный ID вручную.", Dm.Bad);
			}
		};
		Panel rule = new Panel { BackColor = Dm.Line };
		Dm.Put(this, rule, 23, statusY + 96, 538, 1);
		feedback = Caption("", 22, statusY + (locked ? 104 : 235), 540, 58, 14, Dm.Muted, false);
		// Mnemonics are off so an ampersand in a server error message shows literally instead of
		// marking an access key.
		feedback.UseMnemonic = false;

		if (locked) {
			Notice("Сеанс уже запущен или создаётся. Чтобы заменить лицензию, дождитесь окончания диагностики и закройте сеанс.", Dm.Muted);
		}
		else {
			prompt = Caption("", 22, statusY + 107, 360, 28, 15, Dm.Ink, true);
			Dm.Put(this, show, 435, statusY + 108, 126, 26);
			show.CheckedChanged += (sender, e) => {
				code.UseSystemPasswordChar = !show.Checked;
			};

			Surface codeField = new Surface { BackColor = Dm.White };
			Dm.Put(this, codeField, 23, statusY + 142, 410, 40);
			codeField.Paint += (sender, e) => {
				// The rounded border is drawn by the surrounding surface and turns amber while the
				// code box has focus; the Enter and Leave handlers below invalidate it so the
				// colour follows focus.
				Dm.Box(e.Graphics, 1, 1, 407, 37, Dm.White, code.Focused ? Dm.Amber : Dm.Line, 6);
			};
			code.Font = Dm.F(16, false, true);
			code.AccessibleName = "Код активации";
			code.BorderStyle = BorderStyle.None;
			code.UseSystemPasswordChar = true;
			code.CharacterCasing = CharacterCasing.Upper;
			code.MaxLength = 128;
			code.Enter += (sender, e) => { codeField.Invalidate(); };
			code.Leave += (sender, e) => { codeField.Invalidate(); };
			code.TextChanged += (sender, e) => {
				// Makes submit the Enter target again once text is typed, because a confirmed
				// activation moves Enter to the close button.
				if (!busy && code.TextLength > 0) AcceptButton = submit;
			};
			Dm.Put(codeField, code, 10, 10, 390, 22);
			codeField.Click += (sender, e) => { code.Focus(); };

			Dm.Put(this, paste, 443, statusY + 142, 118, 40);
			paste.Click += (sender, e) => {
				try {
					string clipboard = Clipboard.GetText().Trim();
					// Rejects an empty clipboard or anything longer than the 128-character box, so
					// unrelated copied text is not pasted in.
					if (clipboard.Length == 0 || clipboard.Length > code.MaxLength) {
						Notice("Скопируйте только код активации и повторите вставку.", Dm.Bad);
						return;
					}
					code.Text = clipboard;
					code.Focus();
					code.SelectionStart = code.TextLength;
				} catch (ExternalException) {
					Notice("Буфер обмена занят. Попробуйте вставить код ещё раз.", Dm.Bad);
				}
			};
			Caption("32 символа от 0 до 9 и от A до F. Можно вставить с дефисами.",
				22, statusY + 186, 540, 26, 13, Dm.Muted, false);

			Dm.Put(this, submit, 274, actionY, 287, 42);
			submit.Click += async (sender, e) => { await ActivateCode(); };
			AcceptButton = submit;
			Shown += (sender, e) => { code.Focus(); };
		}

		Dm.Put(this, close, locked ? 410 : 23, actionY, 151, 42);
		close.DialogResult = DialogResult.Cancel;
		CancelButton = close;
		// Cancels user closes while busy; close is disabled then, so this covers the title-bar
		// button and Alt+F4.
		FormClosing += (sender, e) => { if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
		RefreshLicense();
		if (!locked) Notice("Лицензия привязывается к этому ПК и текущему профилю Windows.", Dm.Muted);
	}

	private Label Caption(string text, int x, int y, int width, int height,
		int size, Color color, bool bold = false) {
		Label label = new Label {
			Text = text, Font = Dm.F(size, bold), ForeColor = color,
			TextAlign = ContentAlignment.MiddleLeft, AutoSize = false
		};
		Dm.Put(this, label, x, y, width, height);
		return label;
	}

	private void Notice(string text, Color color) {
		feedback.ForeColor = color;
		feedback.Text = text;
	}

	/// <summary>
	/// Reads Activation again on each call. An active status that starts with "До " keeps only the
	/// rest after a new prefix. The copy button and the ID tab stop follow whether a license ID
	/// exists, and the copy caption is reset after an earlier copy.
	/// </summary>
	private void RefreshLicense() {
		active = Activation.IsActive;
		string value = Activation.Status;
		status.Text = !active ? value :
			value.StartsWith("До ", StringComparison.Ordinal) ? "Активна до " + value.Substring(3) : "Активна  ·  " + value;
		status.ForeColor = active ? Dm.Green : Dm.Amber;
		string licenseId = Activation.LicenseId;
		copy.Enabled = !string.IsNullOrEmpty(licenseId);
		copy.Text = "Копировать ID";
		id.Text = copy.Enabled ? licenseId : "ID появится после активации";
		id.TabStop = copy.Enabled;
		if (!locked) {
			prompt.Text = active ? "Новый код активации" : "Код активации";
			submit.Text = startAfter ? "Активировать и создать сеанс" :
				active ? "Заменить лицензию" : "Активировать";
		}
	}

	private async Task ActivateCode() {
		if (locked || busy) return;
		// Removes whitespace and hyphens, so grouped input is accepted. The rest must be exactly
		// 32 hex digits, with \A and \z anchoring the whole string.
		string rawCode = Regex.Replace(code.Text, @"[\s-]", "").ToUpperInvariant();
		if (!Regex.IsMatch(rawCode, @"\A[0-9A-F]{32}\z")) {
			Notice("Проверьте код. Нужны 32 символа без учёта дефисов и пробелов.", Dm.Bad);
			code.Focus();
			code.SelectAll();
			return;
		}
		// No is the default button, so pressing Enter does not replace an existing license.
		if (active && MessageBox.Show(this,
			"Использовать другую лицензию на этом ПК? Сроки двух лицензий не складываются.",
			"Замена лицензии", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
			MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
			return;
		}

		busy = true;
		// Copy is disabled too; the finally block re-enables it from id.TabStop, which
		// RefreshLicense sets to whether an ID exists.
		submit.Enabled = close.Enabled = code.Enabled = paste.Enabled = show.Enabled = copy.Enabled = false;
		bool activated = false;
		Notice("Проверяем код на сервере…", Dm.Muted);
		try {
			await Activation.ActivateAsync(rawCode);
			// The form may be disposed while awaiting; returning skips touching controls, and the
			// finally block checks IsDisposed again.
			if (IsDisposed) return;
			code.Clear();
			// Clearing the undo buffer keeps the submitted code from coming back with Ctrl+Z.
			code.ClearUndo();
			show.Checked = false;
			RefreshLicense();
			// Success comes from re-reading Activation state, not from the call merely returning.
			activated = active;
			Notice(activated ? "Лицензия активирована. Теперь можно создавать сеансы." :
				"Лицензия не подтверждена. Проверьте её состояние.",
				activated ? Dm.Green : Dm.Bad);
		} catch (Exception ex) {
			if (IsDisposed) return;
			Notice(ex.Message, Dm.Bad);
			// When the message needs more height than the label has, it is also shown in a message
			// box so it is not cut off.
			if (feedback.PreferredHeight > feedback.Height)
				MessageBox.Show(this, ex.Message, "Активация", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		} finally {
			busy = false;
			if (!IsDisposed) {
				submit.Enabled = close.Enabled = code.Enabled = paste.Enabled = show.Enabled = true;
				copy.Enabled = id.TabStop;
			}
		}

		// Runs after finally, so the controls are already re-enabled when the dialog closes or
		// focus moves.
		if (activated && startAfter) {
			DialogResult = DialogResult.OK;
			return;
		}
		if (!activated) {
			code.Focus();
			code.SelectAll();
		} else {
			AcceptButton = close;
			close.Focus();
		}
	}
}
