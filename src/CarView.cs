/*
 * A Windows Forms panel that lets the user pick an installed J2534 adapter, enter a session code
 * and run a helper process, Agent64.exe or Agent32.exe, either to check the adapter or to hold a
 * diagnostic session. Settings reach the helper through environment variables. A background thread
 * reads its standard output line by line and posts each line to the UI thread. There, QUALITY:,
 * STATS: and TRACE: lines update the painted status, and every other line drives the connection
 * state. The session ends when the helper's standard input is closed, and the controls are reset
 * after the helper exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Most of the surface is painted in OnPaint rather than built from child controls. statusTitle,
/// carStatus and logState are used only for their Text, which OnPaint draws, so changing them must
/// be followed by an Invalidate.
/// </summary>
sealed class CarView : Surface {
	readonly Form host;
	readonly ComboBox adapters = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
	readonly TextBox inputCode = new TextBox { MaxLength = 32, CharacterCasing = CharacterCasing.Upper, Font = Dm.F(16, false, true), BorderStyle = BorderStyle.None };
	readonly ActionButton connect = new ActionButton("", true), check = new ActionButton("", false), refresh = new ActionButton("", false), paste = new ActionButton("", false);
	readonly Label statusTitle = new Label(), carStatus = new Label(), logState = new Label();
	readonly CheckBox shareLog = new CheckBox { Checked = true, BackColor = Dm.White }, vciProfile = new CheckBox { BackColor = Dm.White }, httpsOnly = new CheckBox { BackColor = Dm.White }, programming = new CheckBox { BackColor = Dm.White };
	readonly LinkLabel scanmatik, mongoose, showLog;
	/// <summary>
	/// Non-null from StartAgent until the exit callback in ReadAgent, for both check runs and
	/// sessions. Callbacks compare it with their own process, so output from a process that has
	/// already been replaced is ignored.
	/// </summary>
	Process agent;
	/// <summary>
	/// closing stops OnUi from posting anything. inspecting marks a --check-adapter run. stopping
	/// is set once EndAgent has asked the helper to quit. closeAfterExit closes the host form when
	/// the helper exits.
	/// </summary>
	bool closing, inspecting, stopping, closeAfterExit, online, isError, paused, reconnecting;
	/// <summary>
	/// mv and age use -1 for "no report yet". age is in seconds as reported by the helper.
	/// resumeUntil is a deadline in milliseconds on the uptime clock.
	/// </summary>
	long resumeUntil, tx, rx, mv = -1, age = -1, rc, errors;
	string operation = "", qualityText = "", qualityRoute = "";
	/// <summary>
	/// qualityStamp holds the Stopwatch timestamp of the last accepted quality report, and 0 means
	/// none. Reports stamped at or before qualityAfter, which is set on every clear, are dropped.
	/// </summary>
	long qualityStamp, qualityAfter;
	int qualityLevel = -1;
	readonly Stopwatch ageClock = new Stopwatch();
	readonly Stopwatch uptime = new Stopwatch();
	/// <summary>
	/// The one-second tick repaints the counter area, so uptime and the reconnect countdown advance
	/// between reports. It also expires stale quality data.
	/// </summary>
	readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 1000 };
	/// <summary>
	/// Busy is also true while a check run is active or while a session is being stopped.
	/// </summary>
	internal bool Busy { get { return agent != null; } }
	public CarView(Form owner, int w) {
		host = owner;
		Size = new Size(w, 586);
		Dm.Put(this, adapters, 40, 58, w - 215, 28);
		Dm.Put(this, refresh, w - 162, 53, 122, 36);
		var drivers = new FlowLayoutPanel { BackColor = Dm.White, WrapContents = false, Margin = Padding.Empty };
		Dm.Put(this, drivers, 37, 97, w - 272, 24);
		// Unticking needs no confirmation. Ticking asks first, with No as the default button, and
		// clears the box unless the user answers Yes.
		Dm.Put(this, vciProfile, w - 228, 95, 190, 26); vciProfile.Enabled = false; vciProfile.Click += delegate { if (vciProfile.Checked && MessageBox.Show(this, Lang.T("Включайте профиль только для совместимого драйвера NALTEC. Оператор сможет запросить серийный номер и модель адаптера. Разрешить на один сеанс?", "Use this profile only with a compatible NALTEC driver. The operator will be able to request the adapter model and serial number. Allow for one session?"), Lang.T("Профиль NALTEC", "NALTEC profile"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) vciProfile.Checked = false; };
		scanmatik = DriverLink(drivers, "https://scanmatik.ru/support/downloads/");
		mongoose = DriverLink(drivers, "https://opusivs.com/support/product-downloads/");
		Dm.Put(this, httpsOnly, w - 291, 141, 251, 26);
		Dm.Put(this, inputCode, 49, 184, w - 234, 24);
		Dm.Put(this, paste, w - 162, 175, 122, 36);
		Dm.Put(this, connect, 39, 226, 216, 42);
		Dm.Put(this, check, 265, 226, 209, 42);
		Dm.Put(this, shareLog, 40, 488, 270, 25);
		Dm.Put(this, programming, 314, 487, w - 356, 26);
		programming.Font = Dm.F(13);
		programming.CheckedChanged += delegate {
			if (!programming.Checked) return;
			var allow = MessageBox.Show(this, Lang.T("Оператор сможет подать до 20 В на контакты диагностического разъёма или замкнуть контакт 15 на массу. ", "The operator will be able to apply up to 20 V to diagnostic connector pins or ground pin 15. ") + Lang.T("Ошибочная команда может повредить блок. Разрешить управление на один сеанс?", "An incorrect command could damage the ECU. Allow control for one session?"), Lang.T("Программирующее напряжение", "Programming voltage"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
			if (allow != DialogResult.Yes) programming.Checked = false;
		};
		showLog = new LinkLabel { LinkColor = Dm.Muted, BackColor = Dm.White, TextAlign = ContentAlignment.MiddleRight };
		Dm.Put(this, showLog, w - 198, 514, 158, 26);
		logState.TextChanged += delegate { Invalidate(); };
		// The 171-pixel band from y=300 is the status and counter block drawn in OnPaint.
		tick.Tick += delegate {
			if (online || reconnecting) Invalidate(new Rectangle(0, 300, w, 171));
			// Passing stamp 0 makes qualityStamp 0, so this "no recent data" state (level 4,
			// painted amber) is set once and not repeated until a newer report arrives.
			if (online && qualityStamp > 0 && Stopwatch.GetTimestamp() - qualityStamp >= 4 * Stopwatch.Frequency) SetQuality(0, 4, "", Lang.T("Нет свежих данных о качестве связи", "No recent connection quality data"));
		};
		tick.Start();
		// These labels are disposed here explicitly, together with the timer, when the surface is
		// disposed.
		Disposed += delegate { tick.Dispose(); statusTitle.Dispose(); carStatus.Dispose(); logState.Dispose(); };
		showLog.LinkClicked += delegate {
			try { Directory.CreateDirectory(LaptopTrace.Folder); Process.Start(new ProcessStartInfo(LaptopTrace.Folder) { UseShellExecute = true }); } catch { MessageBox.Show(this, Lang.T("Не удалось открыть папку журнала.", "Could not open the log folder.")); }
		};
		shareLog.CheckedChanged += delegate { logState.Text = shareLog.Checked ? Lang.T("Время, коды команд, ошибки и напряжение. Без VIN и прошивки.", "Time, commands, errors and voltage. No VIN or firmware.") : Lang.T("Журнал останется только на этом ПК.", "The log will stay on this PC."); };
		// Consent to the NALTEC profile is tied to the adapter for which it was given, so a new
		// selection withdraws it.
		adapters.SelectedIndexChanged += delegate { vciProfile.Checked = false; DescribeDriver(); };
		adapters.DropDown += delegate {
			var width = adapters.Width;
			// The 44 pixels are added to the measured text width as room for the drop-down padding
			// and arrow. The result is capped at the screen's working width minus 30.
			foreach (var item in adapters.Items) width = Math.Max(width, TextRenderer.MeasureText(item.ToString(), adapters.Font).Width + 44);
			adapters.DropDownWidth = Math.Min(width, Screen.FromControl(adapters).WorkingArea.Width - 30);
		};
		refresh.Click += delegate { RefreshAdapters(); };
		paste.Click += delegate {
			try {
				var text = Clipboard.GetText().Trim();
				// Rejecting text that is empty, longer than 32 characters or multi-line keeps
				// arbitrary clipboard content out of the code box. The exception message becomes
				// the status detail in the catch below.
				if (text.Length == 0 || text.Length > inputCode.MaxLength || text.Contains("\n") || text.Contains("\r")) throw new InvalidOperationException(Lang.T("Скопируйте только код сеанса и попробуйте снова.", "Copy only the session code and try again."));
				inputCode.Text = text; inputCode.SelectAll(); inputCode.Focus(); DescribeDriver();
			} catch (Exception ex) { Status(Lang.T("Не удалось вставить код", "Could not paste code"), ex.Message, true); }
		};
		check.Click += delegate { StartAgent(true); };
		// The same button starts a session when idle and asks to stop the running helper
		// otherwise.
		connect.Click += delegate { if (agent == null) StartAgent(false); else StopWorker(false); };
		owner.FormClosing += delegate(object sender, FormClosingEventArgs e) {
			// Another handler has already cancelled the close, so nothing here is needed.
			if (e.Cancel) return;
			// Setting closing first makes OnUi discard any callbacks still queued for the closing
			// form.
			if (agent == null) { closing = true; return; }
			// Closes not started by the user, such as a shutdown, end the helper without a prompt
			// and let the form close.
			if (e.CloseReason != CloseReason.UserClosing) { closing = true; EndAgent(); return; }
			// A user close is cancelled here. StopWorker(true) asks for confirmation and closes
			// the host later, either at once if no helper is running or from ReadAgent after it
			// exits.
			e.Cancel = true; StopWorker(true);
		};
		RefreshAdapters();
		ApplyLanguage();
	}
	internal void ApplyLanguage() {
		adapters.AccessibleName = Lang.T("Адаптер J2534", "J2534 adapter");
		inputCode.AccessibleName = Lang.T("Код сеанса", "Session code");
		connect.Text = Lang.T("Подключиться", "Connect"); check.Text = Lang.T("Проверить адаптер", "Check adapter"); refresh.Text = Lang.T("Обновить", "Refresh"); paste.Text = Lang.T("Вставить", "Paste"); shareLog.Text = Lang.T("Передавать журнал оператору", "Share log with operator"); vciProfile.Text = Lang.T("Профиль NALTEC", "NALTEC profile"); vciProfile.AccessibleDescription = Lang.T("Разрешить чтение серийного номера и модели по спецификации NALTEC.", "Allow the model and serial number to be read using the NALTEC specification."); httpsOnly.Text = Lang.T("Совместимый режим HTTPS", "HTTPS compatibility mode"); programming.Text = Lang.T("Разрешить управление программирующим напряжением", "Allow programming voltage control"); programming.AccessibleName = Lang.T("Управление программирующим напряжением в этом сеансе", "Allow programming voltage control for this session"); scanmatik.Text = Lang.T("Драйвер Scanmatik", "Scanmatik driver"); mongoose.Text = Lang.T("Драйверы Mongoose", "Mongoose drivers"); showLog.Text = Lang.T("Папка журнала", "Log folder");
		logState.Text = shareLog.Checked ? Lang.T("В журнале нет VIN, кода сеанса и содержимого прошивки.", "The log excludes the VIN, session code and firmware data.") : Lang.T("Журнал останется только на этом ПК.", "The log will stay on this PC.");
		DescribeDriver();
	}
	internal void ClearStats() {
		// Resets the counters to their "no data" values and stops both clocks, so the next session
		// starts from zero.
		paused = false; mv = age = -1; tx = rx = rc = errors = 0; operation = "";
		online = reconnecting = false; ClearQuality(); uptime.Reset(); ageClock.Reset(); Invalidate();
	}
	void ClearQuality() {
		// Taking the current timestamp as qualityAfter discards quality reports produced before
		// this point, for example during an earlier connection phase.
		qualityAfter = Stopwatch.GetTimestamp(); qualityStamp = 0; qualityLevel = -1; qualityText = qualityRoute = "";
	}
	void SetQuality(long stamp, int level, string route, string text) {
		// The stamp is stored even when nothing visible changed, so the four-second staleness
		// check in the tick uses the newest report.
		qualityStamp = stamp;
		if (qualityLevel == level && qualityRoute == route && qualityText == text) return;
		qualityLevel = level; qualityRoute = route; qualityText = text;
		AccessibleDescription = statusTitle.Text + ". " + carStatus.Text + ". " + route + " " + text;
		// Only the session header band, y 134 to 216, shows quality, so only that band is
		// repainted.
		Invalidate(new Rectangle(30, 134, Width - 60, 82));
	}
	internal void QualityMessage(string line) {
		if (!online || reconnecting) return;
		// The line starts with "QUALITY:" (8 characters). The split gives at most four fields,
		// stamp|level|route|text, so the text may itself contain '|'.
		var fields = line.Substring(8).Split(new[] { '|' }, 4);
		int level; long stamp;
		// A report is accepted only if it is newer than both the last clear and the last accepted
		// report, its level is within -1..4 and its text is at most 100 characters.
		if (fields.Length != 4 || !long.TryParse(fields[0], out stamp) || stamp <= qualityAfter ||
				stamp <= qualityStamp || !int.TryParse(fields[1], out level) || level < -1 || level > 4 || fields[3].Length > 100) return;
		// The stamp is compared with this process's Stopwatch.GetTimestamp, so it must come from
		// the same clock. With a frequency of 10,000,000 ticks per second, a report older than
		// 40,000,000 ticks (4 s) is dropped, and so is one stamped in the future.
		var age = Stopwatch.GetTimestamp() - stamp;
		if (age < 0 || age >= 4 * Stopwatch.Frequency) return;
		string route;
		switch (fields[2]) {
			case "direct": route = Lang.T("Напрямую", "Direct"); break;
			case "overlay": route = Lang.T("Через Tailscale", "Via Tailscale"); break;
			case "vps": route = Lang.T("Резерв через VPS", "VPS fallback"); break;
			case "waiting":
			case "offline": route = ""; break;
			// Route names other than these five reject the whole report.
			default: return;
		}
		SetQuality(stamp, level, route, fields[3].Length == 0 ? Lang.T("Нет оценки качества связи", "Connection quality unknown") : fields[3]);
	}
	internal void Stats(string line) {
		// Counters are frozen while reconnecting, because ConnectionMessage has already cleared
		// voltage and age.
		if (reconnecting) return;
		// After "STATS:" come tx|rx|millivolts|age|code|operation|errors and an optional eighth
		// pause flag. The operation field is the only one kept as text.
		var v = line.Substring(6).Split('|');
		long parsedTx, parsedRx, parsedMillivolts, parsedAge, parsedCode, parsedErrors;
		if ((v.Length != 7 && v.Length != 8) || !long.TryParse(v[0], out parsedTx) || !long.TryParse(v[1], out parsedRx) ||
				!long.TryParse(v[2], out parsedMillivolts) || !long.TryParse(v[3], out parsedAge) || !long.TryParse(v[4], out parsedCode) ||
				!long.TryParse(v[6], out parsedErrors)) return;
		paused = v.Length == 8 && v[7] == "1";
		tx = parsedTx; rx = parsedRx; mv = parsedMillivolts; age = parsedAge; rc = parsedCode; operation = v[5]; errors = parsedErrors;
		// Restarting ageClock lets OnPaint add the local seconds elapsed since this report to the
		// reported age.
		ageClock.Restart();
		Invalidate(new Rectangle(0, 300, Width, 171));
	}
	internal void ModeVisible() {
		// Enter presses Connect only while idle and while Connect is enabled.
		host.AcceptButton = agent == null && connect.Enabled ? connect : null;
	}
	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		var g = e.Graphics; int w = Width;
		Dm.Box(g, 20, 16, w - 40, 268, Dm.White, Dm.Line, 10);
		Dm.T(g, Lang.T("1    Адаптер J2534", "1    J2534 adapter"), 38, 23, w - 95, 29, 17, Dm.Ink, true);
		Dm.Rule(g, 40, 130, w - 80);
		var routeLabel = online ? Lang.T("2    Сеанс активен", "2    Session active") + (qualityRoute.Length == 0 ? "" : "   ·   " + qualityRoute) : "";
		// Header text follows priority: reconnecting, then online with route, then the
		// session-code prompt.
		Dm.T(g, reconnecting ? Lang.T("2    Переподключение", "2    Reconnecting") : online ? routeLabel : Lang.T("2    Код сеанса   ·   12 символов", "2    Session code   ·   12 characters"), 38, 138, w - 342, 30, 17, Dm.Ink, true);
		if (reconnecting) Dm.T(g, Lang.T("Новый код не нужен. Оставьте адаптер подключённым.", "No new code is needed. Keep the adapter connected."), 38, 175, w - 85, 35, 15, Dm.Amber, true);
		else if (online && qualityText.Length > 0) Dm.T(g, qualityText, 38, 175, w - 85, 35, 15, qualityLevel == 1 ? Dm.Green : qualityLevel == 3 ? Dm.Bad : qualityLevel >= 2 ? Dm.Amber : Dm.Muted, true);
		else if (online) Dm.T(g, Lang.T("Код принят. Управление диагностикой у оператора.", "Code accepted. The operator is in control of diagnostics."), 38, 175, w - 85, 35, 15, Dm.Green, true);
		else Dm.Box(g, 40, 175, w - 215, 35, Dm.White, Dm.Line, 6);
		Dm.Box(g, 20, 298, w - 40, 165, Dm.White, Dm.Line, 10);
		var c = isError ? Dm.Bad : reconnecting ? Dm.Yellow : online ? Dm.Green : Dm.Muted;
		Dm.Dot(g, 48, 324, c); Dm.T(g, statusTitle.Text, 66, 309, w - 241, 30, 17, isError ? Dm.Bad : Dm.Ink, true);
		// Remaining milliseconds are rounded up to whole seconds, so 1,500 ms left shows as 2 s
		// and the countdown reaches 0 only at the deadline.
		var remaining = Math.Max(0, resumeUntil - uptime.ElapsedMilliseconds);
		string countdown = reconnecting ? Dm.Time((remaining + 999) / 1000).Substring(3) : online ? Dm.Time(uptime.ElapsedMilliseconds / 1000) : "";
		Dm.T(g, countdown, w - 185, 308, 145, 30, 16, reconnecting ? Dm.Amber : Dm.Muted, true, true, true);
		using (var font = Dm.F(14))
		using (var brush = new SolidBrush(Dm.Muted)) g.DrawString(carStatus.Text, font, brush, new RectangleF(38, 341, w - 74, 42));
		Dm.Rule(g, 40, 386, w - 80);
		// Shown age equals reported age plus local seconds since the last STATS. For example, a
		// reported 3 s plus 2,400 ms elapsed gives 5, which turns the voltage amber.
		var age = this.age < 0 ? -1 : this.age + ageClock.ElapsedMilliseconds / 1000;
		string[] names = { Lang.T("Напряжение АКБ", "Battery voltage"), Lang.T("Отправлено TX", "Sent (TX)"), Lang.T("Принято RX", "Received (RX)"), Lang.T("Ошибки драйвера", "Driver errors") };
		string[] values = { online ? Dm.Volts(mv) : "—", online ? tx.ToString("N0", Lang.Culture) : "—", online ? rx.ToString("N0", Lang.Culture) : "—", online ? errors.ToString() : "—" };
		// Each of the four columns starts at 39 + i·(w−76)/4. The error count turns red when it is
		// above zero, and the voltage turns amber once the data is 5 s old.
		for (int i = 0; i < 4; i++) { int ex = 39 + i * (w - 76) / 4; Dm.T(g, names[i], ex, 390, (w - 78) / 4, 22, 13, Dm.Muted); Dm.T(g, values[i], ex - 1, 409, (w - 78) / 4, 28, 20, i == 3 && errors > 0 && online ? Dm.Bad : i == 0 && age >= 5 ? Dm.Amber : Dm.Ink, true); }
		// The operation and its code are appended unless the operation is empty or equal to "АКБ".
		string battery = online ? Dm.BatteryHint(mv, age, paused) + (operation.Length == 0 || operation == "АКБ" ? "" : "     /     " + operation + Lang.T("   ·   код ", "   ·   code ") + rc) : "";
		Dm.T(g, battery, 39, 436, w - 80, 21, 12, online && (paused || age >= 5) ? Dm.Amber : Dm.Muted);
		Dm.Box(g, 20, 477, w - 40, 72, Dm.White, Dm.Line, 10);
		Dm.T(g, logState.Text, 38, 509, w - 245, 32, 13, Dm.Muted);
		Dm.T(g, Lang.T("Во время диагностики оставьте окно открытым и адаптер подключённым.", "Keep this window open and the adapter connected during diagnostics."), 20, 550, w - 40, 35, 13, Dm.Muted);
	}
	LinkLabel DriverLink(FlowLayoutPanel parent, string url) {
		var link = new LinkLabel { AutoSize = true, LinkColor = Dm.Muted, ActiveLinkColor = Dm.Ink, VisitedLinkColor = Dm.Muted, Margin = new Padding(3, 0, 19, 0) };
		link.LinkClicked += delegate {
			// If the shell cannot open the URL, the catch shows the address so the user can copy
			// it.
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
			catch { MessageBox.Show(this, Lang.T("Откройте сайт в браузере.\r\n", "Open this address in your browser.\r\n") + url, Lang.T("Драйвер адаптера", "Adapter driver")); }
		};
		parent.Controls.Add(link);
		return link;
	}
	void Status(string title, string detail, bool error = false) {
		// The whole surface is repainted because the error flag changes the dot, the title and the
		// text colours.
		isError = error; Invalidate(); statusTitle.Text = title; carStatus.Text = detail; AccessibleDescription = title + ". " + detail;
	}
	void RefreshAdapters() {
		// The list is not rebuilt while a helper is running, because the helper was started with
		// the key of the selected item.
		if (agent != null) return;
		var previous = adapters.SelectedItem as Adapter;
		var found = Adapter.Find();
		adapters.Items.Clear(); foreach (var adapter in found) adapters.Items.Add(adapter);
		// The previous choice is kept only if an adapter with the same key and registry view is
		// still found. Otherwise a single found adapter is selected automatically.
		var selected = previous == null ? null : found.Find(item => item.Key == previous.Key && item.View == previous.View);
		if (selected == null && found.Count == 1) selected = found[0];
		adapters.SelectedItem = selected;
		DescribeDriver();
	}
	void DescribeDriver() {
		// While a helper runs, StartAgent and the connection messages own the buttons and the
		// status, so this method leaves them alone.
		if (agent != null) return;
		var adapter = adapters.SelectedItem as Adapter;
		vciProfile.Enabled = check.Enabled = connect.Enabled = adapter != null;
		// AcceptButton is changed only when this surface is visible, leaving other views' default
		// button alone.
		if (Visible) host.AcceptButton = connect.Enabled ? connect : (IButtonControl)null;
		isError = false; Invalidate();
		statusTitle.Text = adapter != null ? Lang.T("Адаптер выбран", "Adapter selected") : adapters.Items.Count == 0 ? Lang.T("Установите драйвер", "Install the driver") : Lang.T("Выберите адаптер", "Select an adapter");
		if (adapter == null) { carStatus.Text = adapters.Items.Count == 0 ? Lang.T("Драйвер J2534 04.04 не найден. Установите драйвер адаптера и нажмите «Обновить».", "No J2534 04.04 driver found. Install your adapter driver and click Refresh.") : Lang.T("Выберите подключённый адаптер. Список показывает установленные драйверы. Для Scanmatik 2 и 2 PRO по USB выберите SM2 USB.", "Select the connected adapter from the installed drivers. For Scanmatik 2 and 2 PRO over USB, select SM2 USB."); return; }
		if (adapter.Family == "SM2") carStatus.Text = Lang.T("У Scanmatik 2 и 2 PRO общий драйвер SM2. Кнопка проверки читает версию адаптера без запросов к ЭБУ.", "Scanmatik 2 and 2 PRO share the SM2 driver. Check adapter reads its version without querying the ECU.");
		else if (adapter.Family == "Mongoose") carStatus.Text = Lang.T("Сверьте модель и марку Mongoose с установленным драйвером. Проверка читает версию адаптера без запросов к ЭБУ.", "Match your Mongoose model and make to the installed driver. Check adapter reads its version without querying the ECU.");
		else carStatus.Text = Lang.T("Подключите адаптер. Проверить его версию можно без кода сеанса и без запросов к ЭБУ.", "Connect the adapter. You can check its version without a session code or an ECU query.");
		AccessibleDescription = statusTitle.Text + ". " + carStatus.Text;
	}
	void StartAgent(bool checking = false) {
		var adapter = adapters.SelectedItem as Adapter;
		if (adapter == null || agent != null) return;
		try {
			// Синтаксически проверяем код до запуска процесса.
			if (!checking) ShortCode.Normalize(inputCode.Text);
			// The helper's bitness follows the registry view in which the adapter's driver was
			// found.
			var helper = adapter.View == RegistryView.Registry64 ? "Agent64.exe" : "Agent32.exe";
			var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, helper), checking ? "--check-adapter" : "--agent") {
				UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
				StandardOutputEncoding = Encoding.UTF8
			};
			start.EnvironmentVariables["DIAGMOST_AGENT_LANGUAGE"] = Lang.English ? "en" : "ru";
			// Consent options apply only to a real session. A check run always receives 0 for
			// NALTEC, programming voltage and log sharing, and receives no pair code.
			start.EnvironmentVariables["DIAGMOST_NALTEC"] = !checking && vciProfile.Checked ? "1" : "0";
			start.EnvironmentVariables["DIAGMOST_UI_STATS"] = "1";
			start.EnvironmentVariables["DIAGMOST_SESSION_VOLTAGE"] = !checking && programming.Checked ? "1" : "0";
			start.EnvironmentVariables["J2534_ADAPTER_KEY"] = adapter.Key;
			start.EnvironmentVariables["DIAGMOST_NO_STREAM"] = httpsOnly.Checked ? "1" : "0";
			start.EnvironmentVariables["DIAGMOST_SHARE_TRACE"] = !checking && shareLog.Checked ? "1" : "0";
			if (!checking) start.EnvironmentVariables["J2534_PAIR_CODE"] = inputCode.Text.Trim();
			var process = new Process { StartInfo = start };
			// The process object is recorded in agent before Start, so a failed start is cleaned
			// up by the catch through the same field.
			ClearStats(); agent = process; inspecting = checking; stopping = closeAfterExit = false;
			vciProfile.Enabled = programming.Enabled = httpsOnly.Enabled = shareLog.Enabled = check.Enabled = refresh.Enabled = paste.Enabled = adapters.Enabled = inputCode.Enabled = false;
			if (!checking) logState.Text = shareLog.Checked ? Lang.T("Журнал будет передан после подключения.", "The log will be shared once connected.") : Lang.T("Журнал только на этом ПК.", "Log stored on this PC only.");
			// In a session, Connect stays enabled and becomes Disconnect. In a check run it is
			// disabled, so a check cannot be stopped from this panel.
			connect.Enabled = !checking; host.AcceptButton = null;
			connect.Text = checking ? Lang.T("Подключиться", "Connect") : Lang.T("Отключиться", "Disconnect");
			Status(checking ? Lang.T("Проверяю адаптер…", "Checking adapter…") : Lang.T("Подключаюсь к оператору…", "Connecting to operator…"), adapter.ToString());
			if (!process.Start()) throw new IOException(Lang.T("Не удалось запустить драйвер.", "Could not start the driver."));
			// Reading runs on a background thread because ReadLine blocks, and IsBackground keeps
			// the thread from holding the application open.
			new Thread(delegate () { ReadAgent(process); }) { IsBackground = true }.Start();
		} catch (Exception ex) {
			if (agent != null) { agent.Dispose(); agent = null; }
			// ResetControls also clears the one-session consents given before the failed start.
			ResetControls(); Status(Lang.T("Не удалось начать работу", "Could not start"), ex.Message, true);
		}
	}
	void ResetControls() {
		// The NALTEC and programming-voltage consents last only one run, so both are cleared each
		// time a run ends.
		vciProfile.Checked = programming.Checked = false;
		programming.Enabled = httpsOnly.Enabled = shareLog.Enabled = refresh.Enabled = paste.Enabled = adapters.Enabled = inputCode.Enabled = true;
		logState.Text = shareLog.Checked ? Lang.T("Время, коды команд, ошибки и напряжение. Без VIN и прошивки.", "Time, commands, errors and voltage. No VIN or firmware.") : Lang.T("Журнал только на этом ПК.", "Log stored on this PC only.");
		connect.Text = Lang.T("Подключиться", "Connect");
		// DescribeDriver re-enables or disables check, connect and vciProfile according to the
		// current adapter selection.
		inputCode.Visible = paste.Visible = true; connect.Accent = true; connect.Danger = false; connect.Invalidate(); DescribeDriver();
	}

	internal void ConnectionMessage(string message) {
		int seconds;
		if (message.StartsWith("RECONNECT:", StringComparison.Ordinal)) {
			// "RECONNECT:" is followed by a whole number of seconds, 0 to 90. Anything else is
			// ignored.
			if (!int.TryParse(message.Substring(10), out seconds) || seconds < 0 || seconds > 90) return;
			if (!uptime.IsRunning) uptime.Start();
			long target = uptime.ElapsedMilliseconds + (long)seconds * 1000;
			// While already reconnecting, the earlier deadline wins. For example, uptime 120,000
			// ms with 30 s gives 150,000. A later RECONNECT:60 at 125,000 would give 185,000, so
			// 150,000 is kept.
			resumeUntil = reconnecting ? Math.Min(resumeUntil, target) : target;
			online = false; reconnecting = true; ClearQuality();
			// The code box is hidden and cleared because the helper reconnects without a new code.
			mv = age = -1; paused = false; operation = ""; ageClock.Reset(); inputCode.Clear(); inputCode.Visible = paste.Visible = false;
			Status(Lang.T("Восстанавливаем связь с оператором", "Reconnecting to operator"), Lang.T("Подключаемся автоматически. До восстановления связи не повторяйте операцию.", "Reconnecting automatically. Do not repeat the operation until the connection is restored."));
			return;
		}
		// Lines starting with "Подключено." mark a successful connection, and the rest of the line
		// becomes the status detail.
		if (message.StartsWith("Подключено.", StringComparison.Ordinal)) {
			bool restored = reconnecting; inputCode.Clear(); online = true; reconnecting = false;
			// After a restored connection, uptime keeps counting from the original connect.
			if (!restored) uptime.Restart();
			inputCode.Visible = paste.Visible = false; connect.Accent = false; connect.Danger = true; connect.Invalidate();
			Status(restored ? Lang.T("Связь с оператором восстановлена", "Operator connection restored") : Lang.T("Оператор подключён", "Operator connected"), message.Substring("Подключено.".Length).Trim());
		} else if (!reconnecting) Status(Lang.T("Связь с оператором", "Operator connection"), message);
	}

	void ReadAgent(Process p) {
		int rc = -1; string last = "";
		try {
			string line;
			while ((line = p.StandardOutput.ReadLine()) != null) {
				var message = line;
				// Every posted callback checks again that p is still the current helper and that
				// stopping has not begun, because the state may change before the UI thread runs
				// it.
				if (message.StartsWith("QUALITY:", StringComparison.Ordinal)) { OnUi(delegate { if (agent == p && !stopping) QualityMessage(message); }); continue; }
				if (message.StartsWith("STATS:")) { OnUi(delegate { if (agent == p && !stopping) Stats(message); }); continue; }
				if (message.StartsWith("TRACE:")) { OnUi(delegate { if (agent == p && !stopping) logState.Text = message.Substring(6); }); continue; }
				// Lines without one of the known prefixes are remembered for the final status.
				// During a check run they are not shown live.
				last = message; OnUi(delegate { if (agent != p || stopping || inspecting) return; ConnectionMessage(message); });
			}
			// Once standard output ends, the exit code is collected. If reading throws, rc stays
			// -1 and the exception text becomes the final detail.
			p.WaitForExit(); rc = p.ExitCode;
		} catch (Exception ex) { last = ex.Message; }
		OnUi(delegate {
			if (agent != p) return;
			agent = null; online = reconnecting = false; ClearQuality(); Invalidate(); p.Dispose(); ResetControls();
			// A close requested through StopWorker(true) takes effect only now, after the helper
			// has released the adapter.
			if (closeAfterExit) { host.Close(); return; }
			if (stopping) { Status(Lang.T("Сеанс завершён", "Session ended"), Lang.T("Для повторного подключения запросите новый код.", "Request a new code to reconnect.")); return; }
			// Exiting while still reconnecting means reconnection failed.
			if (last.StartsWith("RECONNECT:")) last = Lang.T("Связь восстановить не удалось. Запросите новый код у оператора.", "Could not reconnect. Request a new session code from the operator.");
			// Lines with no useful meaning as a final message, such as an empty line, a
			// frame-count line in the current language or a connect confirmation, are replaced
			// with generic advice.
			if (last.Length == 0 || last.StartsWith(Lang.T("Отправлено кадров", "Frames sent")) || last.StartsWith("Подключено")) last = Lang.T("Проверьте подключение адаптера и запросите новый код сеанса.", "Check the adapter connection and request a new session code.");
			// A nonzero exit code, including -1 after a read failure, shows the status as an error
			// for both check runs and sessions.
			Status(inspecting ? (rc == 0 ? Lang.T("Проверка завершена", "Check complete") : Lang.T("Проверка не пройдена", "Check failed")) : Lang.T("Сеанс завершён", "Session ended"), last, rc != 0);
		});
	}
	void EndAgent() {
		// EndAgent runs at most once per helper. Later calls return while stopping is set.
		if (stopping || agent == null) return;
		online = reconnecting = false; Invalidate(); stopping = true; connect.Enabled = false;
		Status(Lang.T("Завершаю работу…", "Disconnecting…"), Lang.T("Дождитесь освобождения адаптера.", "Waiting for the adapter to be released."));
		// Closing the helper's standard input is the stop signal. ReadAgent then sees the exit and
		// runs the cleanup. The stream may already be closed or disposed, and those exceptions are
		// ignored.
		try { agent.StandardInput.Close(); } catch (InvalidOperationException) { } catch (IOException) { }
	}
	void StopWorker(bool close) {
		// Confirmation is asked only for a live session that is not already stopping, with No as
		// the default. A check run or a stop already in progress goes straight on.
		if (!stopping && !inspecting && MessageBox.Show(this, reconnecting ? Lang.T("Прекратить попытки подключения и закрыть сеанс? Для нового сеанса понадобится другой код.", "Stop reconnecting and close the session? A new code will be required for the next session.") : Lang.T("Отключение прервёт связь с автомобилем. Операция у оператора завершена?", "Disconnecting will interrupt communication with the vehicle. Has the operator finished the operation?"), Lang.T("Завершить сеанс?", "End session?"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
		// BeginInvoke delays the close until the current FormClosing handler has returned.
		if (agent == null) { if (close) BeginInvoke((Action)host.Close); return; }
		// The |= keeps a close request made earlier, even if this call comes from the Disconnect
		// button.
		closeAfterExit |= close; EndAgent();
	}
	void OnUi(Action action) {
		// Callbacks are dropped once the form is closing or before its handle exists. BeginInvoke
		// can still throw if the handle is destroyed in the meantime, and that exception is
		// ignored.
		if (closing || !IsHandleCreated) return; try { BeginInvoke(action); } catch (InvalidOperationException) { }
	}
}
