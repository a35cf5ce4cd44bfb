/*
 * Operator-side window for remote J2534 diagnostics: it creates an Operator session, shows the
 * one-client session code, and redraws a live status panel, with a switch to the client-side
 * CarView. Control runs from the start button through StartOperator and Operator.Start. Then the
 * one-second monitor timer calls UpdateStatus, which fetches the session's local status dictionary
 * and hands it to RenderStatus; RenderStatus sets the shared flags and heading, and PaintHome
 * draws from them. StartOperator must set armed before polling begins, and EndOperator resets
 * every piece of shared session state. The window also opens the J2534, connection and client
 * logs, and once copies logs from an older data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class MainForm : Shell {
    /// <summary>
    /// Prefers the LOCALAPPDATA environment variable and falls back to the special-folder lookup
    /// only when that variable is unset.
    /// </summary>
    private static readonly string AppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string DataFolder = Path.Combine(AppData, "DiagMost");
    /// <summary>
    /// J2534 logging is treated as on exactly when this marker file is absent; the trace checkbox
    /// mirrors that.
    /// </summary>
    private static readonly string TraceMarker = Path.Combine(DataFolder, "trace.disabled");
    private static readonly string LogFolder = Path.Combine(DataFolder, "Logs");
    private static readonly string LaptopFile = Path.Combine(LogFolder, "Laptop.log");
    /// <summary>
    /// Copies the trace marker and the known log files from the older "J2534 Connect" folder into
    /// "DiagMost" under root. It runs at most once, because the ".imported-v061" file is written
    /// only after the copy loop completes.
    /// </summary>
    internal static void ImportOldData(string root) {
        string oldRoot = Path.Combine(root, "J2534 Connect"), packaged = Path.Combine(root, "DiagMost");
        // If the old folder is missing, nothing is written, not even the marker, so the check
        // repeats on every start.
        if (!Directory.Exists(oldRoot) || File.Exists(Path.Combine(packaged, ".imported-v061"))) return;
        Directory.CreateDirectory(packaged);
        foreach (string item in new[] { "trace.disabled", @"Logs\J2534-x86.log", @"Logs\J2534-x86.log.1", @"Logs\J2534-x64.log", @"Logs\J2534-x64.log.1", @"Logs\Laptop.log", @"Logs\Laptop.log.1" }) {
            string old = Path.Combine(oldRoot, item), now = Path.Combine(packaged, item);
            // Files already present in the new folder are never overwritten. If a copy throws, the
            // marker is not written, so the import is retried on the next run.
            if (File.Exists(old) && !File.Exists(now)) { Directory.CreateDirectory(Path.GetDirectoryName(now)); File.Copy(old, now, false); }
        }
        // Only the existence of this file is checked later; its text is not read here.
        File.WriteAllText(Path.Combine(packaged, ".imported-v061"), "0.8.13");
    }
    private readonly Surface home = new Surface();
    private readonly ActionButton bridge = new ActionButton("CAN Bridge");
    private readonly ActionButton opBtn = new ActionButton("") { Nav = true };
    private readonly ActionButton carBtn = new ActionButton("") { Nav = true };
    private readonly ActionButton license = new ActionButton("") { Nav = true };
    private readonly ActionButton start = new ActionButton("", true);
    private readonly ActionButton copy = new ActionButton("");
    private readonly ActionButton review = new ActionButton("");
    private readonly ActionButton openLog = new ActionButton("");
    private readonly ActionButton laptopLog = new ActionButton("");
    private readonly ActionButton folderBtn = new ActionButton("");
    private readonly CheckBox directMode = new CheckBox { Checked = true, BackColor = Dm.White };
    private readonly CheckBox trace = new CheckBox { BackColor = Dm.White };
    private readonly TextBox outputCode = new TextBox { ReadOnly = true, BackColor = Dm.White, BorderStyle = BorderStyle.None, Font = Dm.F(14, false, true), Visible = false };
    /// <summary>
    /// Drives UpdateStatus once a second for the lifetime of the form.
    /// </summary>
    private readonly Timer monitor = new Timer { Interval = 1000 };
    /// <summary>
    /// Restarted on every rendered status. An age of 4000 ms or more counts as stale for copying,
    /// the bridge and overlapping polls, and PaintHome treats anything under 5 s as current.
    /// </summary>
    private readonly Stopwatch pollAge = new Stopwatch();
    private readonly ToolTip tips = new ToolTip();
    private readonly CarView car;
    private Operator session;
    private ChannelReport quality;
    /// <summary>
    /// checking blocks overlapping polls; closing is set once the form has closed; armed is true
    /// from code creation until the end signal; waiting means a code is shown and no client has
    /// paired; online means a paired client is confirmed.
    /// </summary>
    private bool checking, closing, online, failed, waiting, armed, reconnecting;
    /// <summary>
    /// Agent tick recorded when the link was last lost. A later status counts as online only with a
    /// larger agent_tick_ms, and -1 means no loss is pending.
    /// </summary>
    private long lastLostTick = -1;
    private string heading, detail;
    /// <summary>
    /// Last status dictionary. It is replaced whole, never edited, and the Flag/N/L/S helpers read
    /// from it.
    /// </summary>
    private Dictionary<string, object> data = new Dictionary<string, object>();
    protected override bool OperatorGuide { get { return opBtn.Selected; } }
    /// <summary>
    /// A live session or a busy client view counts as busy; the update button receives this through
    /// a delegate.
    /// </summary>
    protected override bool Busy { get { return session != null || car.Busy; } }
    /// <summary>
    /// Re-applies every caption for the current language. The heading is reset to the idle text
    /// only when there is no session and no failure, so a live status is not overwritten.
    /// </summary>
    private void ApplyLanguage() {
        opBtn.Text = Lang.T("Оператор", "Operator");
        carBtn.Text = Lang.T("Клиент", "Client");
        start.Text = Lang.T("Создать сеанс", "Create session");
        copy.Text = Lang.T("Скопировать код", "Copy code");
        review.Text = Lang.T("Сводка событий", "Event summary");
        laptopLog.Text = Lang.T("Журнал клиента", "Client log");
        folderBtn.Text = Lang.T("Папка журналов", "Logs folder");
        directMode.Text = Lang.T("Напрямую + резерв VPS", "Direct + VPS fallback");
        trace.Text = Lang.T("Записывать журнал J2534", "Enable J2534 logging");
        outputCode.AccessibleName = Lang.T("Код сеанса", "Session code");
        directMode.AccessibleDescription = Lang.T("Клиент и оператор связываются напрямую. При недоступности прямой связи данные идут через VPS без Cloudflare.", "The client and operator connect directly. If a direct connection is unavailable, traffic goes through the VPS without Cloudflare.");
        tips.SetToolTip(directMode, directMode.AccessibleDescription);
        tips.SetToolTip(outputCode, Lang.T("Код предназначен для одного клиента.", "This code is valid for one client."));
        laptopLog.AccessibleDescription = Lang.T("Открыть журнал с ПК клиента.", "Open the log from the client PC.");
        tips.SetToolTip(laptopLog, laptopLog.AccessibleDescription);
        tips.SetToolTip(bridge, Lang.T("Симулятор без адаптеров и мост между двумя стендами J2534.", "Simulate a bench without adapters or link two J2534 test benches."));
        tips.SetToolTip(review, Lang.T("Открыть отклонения, коды драйвера и ответы ожидания из журнала J2534.", "Review anomalies, driver codes and pending responses in the J2534 log."));
        UpdateLicenseBadge();
        // The idle hint depends on start.Enabled, so the constructor must set that before calling
        // this.
        if (session == null && !failed) State(Lang.T("Сеанс не создан", "No active session"), start.Enabled ? Lang.T("Создайте сеанс и передайте код клиенту.", "Create a session and give the code to the client.") : Lang.T("Установите компонент «Оператор», чтобы создать сеанс.", "Install the Operator component to create a session."), false);
        home.AccessibleDescription = heading + ". " + detail;
    }
    public MainForm(bool operatorMode) : base(944, false) {
        // Create is possible only when the Operator component is installed; this line must come
        // before ApplyLanguage, which reads start.Enabled.
        start.Enabled = Operator.Installed;
        ApplyLanguage();
        // A failed import does not stop startup; its message replaces the idle detail text.
        try { ImportOldData(AppData); } catch (Exception ex) { detail = Lang.T("Не удалось импортировать прежние журналы. ", "Could not import previous logs. ") + ex.Message; }
        Dm.Put(header, opBtn, 222, 0, 117, 64); Dm.Put(header, carBtn, 339, 0, 103, 64); Dm.Put(header, license, 442, 0, 163, 64); AddGuide(605, 113);
        license.Click += delegate { ShowLicense(false); }; opBtn.Click += delegate { Mode(true); }; carBtn.Click += delegate { Mode(false); };
        Dm.Put(content, home, 0, 0, 944, 586);
        Dm.Put(home, outputCode, 69, 65, 200, 23); Dm.Put(home, copy, 558, 38, 161, 42); Dm.Put(home, start, 732, 38, 172, 42);
        Dm.Put(home, directMode, 469, 31, 246, 26);
        // The hint changes only while idle and without an error, so a live status is never
        // overwritten.
        directMode.CheckedChanged += delegate { if (session == null && start.Enabled && !failed) State(heading, directMode.Checked ? Lang.T("Нужен клиент с поддержкой прямого соединения.", "The client must support direct connections.") : Lang.T("Создайте сеанс и передайте код клиенту.", "Create a session and give the code to the client."), false); };
        Dm.Put(home, bridge, 264, 256, 125, 32); bridge.Click += delegate {
            // The delegate is evaluated on each call and yields the session only while the link is
            // usable: online, not reconnecting, armed, status younger than 4 s and not closed.
            // Otherwise it yields null.
            using (CanBridgeDialog dialog = new CanBridgeDialog(delegate { return closing || !online || reconnecting || !armed || !pollAge.IsRunning || pollAge.ElapsedMilliseconds >= 4000 || Flag("closed") ? null : session; })) dialog.ShowDialog(this);
        };
        Dm.Put(home, review, 398, 256, 158, 32);
        Dm.Put(home, trace, 39, 499, 245, 26);
        Dm.Put(home, openLog, 321, 506, 192, 38); Dm.Put(home, laptopLog, 523, 506, 190, 38); Dm.Put(home, folderBtn, 723, 506, 180, 38);
        // The initial check state is read from disk rather than stored settings.
        trace.Checked = !File.Exists(TraceMarker);
        // By the time Click fires, the checkbox has already toggled, so Checked is the new wish:
        // checked deletes the marker, unchecked creates it empty. On any IO error the box is
        // resynced from the file's real presence.
        trace.Click += delegate {
            try {
                if (trace.Checked) File.Delete(TraceMarker);
                else { Directory.CreateDirectory(DataFolder); using (File.Open(TraceMarker, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) { } }
            } catch (Exception ex) { trace.Checked = !File.Exists(TraceMarker); MessageBox.Show(this, ex.Message, Lang.T("Журнал J2534", "J2534 log")); }
        };
        openLog.Click += delegate { OpenTrace(false); };
        folderBtn.Click += delegate { OpenTrace(true); };
        laptopLog.Click += delegate { OpenTrace(false, false, true); };
        review.Click += delegate { OpenTrace(false, true); };
        // The same button creates a session when none exists and closes the current one otherwise.
        start.Click += async delegate {
            if (session == null) {
                await StartOperator();
                return;
            }
            if (!AllowStop()) return;
            // The session is captured before any await; comparing it afterwards detects a session
            // that ended or was replaced while SignalEnd ran.
            Operator ending = session;
            if (ending == null) return;
            start.Enabled = false;
            try {
                // The client is notified only if the peer has not already closed. armed is cleared
                // first so UpdateStatus stops polling while SignalEnd runs off the UI thread.
                if (armed && !Flag("closed")) {
                    armed = false;
                    State(Lang.T("Закрываем сеанс", "Closing session"), Lang.T("Уведомляем клиента о завершении.", "Notifying the client that the session is ending."));
                    await Task.Run(delegate { ending.SignalEnd(); });
                }
                // After the await, the form may be closing or the session may have changed; in
                // that case the cleanup is left to whoever changed it.
                if (closing || session != ending) return;
                EndOperator();
            } finally { if (!closing) start.Enabled = true; }
        };
        copy.Click += async delegate {
            // Copying is allowed only while a code is actually on offer and the last status is
            // under 4 s old.
            if (!waiting || !pollAge.IsRunning || pollAge.ElapsedMilliseconds >= 4000 || string.IsNullOrEmpty(outputCode.Text)) return;
            try {
                // When the clipboard is locked (ExternalException), the text is selected and
                // focused so the user can copy it by hand.
                Clipboard.SetText(outputCode.Text); copy.Text = Lang.T("Скопировано", "Copied"); await Task.Delay(1600);
                if (!closing) copy.Text = Lang.T("Скопировать код", "Copy code");
            } catch (System.Runtime.InteropServices.ExternalException) { outputCode.SelectAll(); outputCode.Focus(); }
        };
        // Copy stays hidden until ButtonState shows it for a waiting code.
        home.Paint += PaintHome; ShowLaptopStatus(0); copy.Visible = copy.Enabled = false;
        // Only a user-initiated close asks for confirmation; other close reasons go straight
        // through.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing && !AllowStop()) e.Cancel = true; };
        car = new CarView(this, 944); Dm.Put(content, car, 0, 0, 944, 586);
        // The update button is given the Busy check as a delegate so it can see active sessions.
        Dm.Put(header, new UpdateButton(this, "operator", delegate { return Busy; }, Activation.DownloadProof), 790, 0, 154, 64);
        // A language change refreshes both views, then re-runs Mode to update the window title.
        LanguageChanged += delegate { ApplyLanguage(); car.ApplyLanguage(); Mode(opBtn.Selected); };
        Mode(operatorMode);
        // closing is set first so pending async continuations bail out. The end signal here is
        // sent synchronously on the UI thread before the session is disposed.
        FormClosed += delegate {
            closing = true; monitor.Stop(); if (session != null && armed && !Flag("closed")) session.SignalEnd(); EndOperator();
        };
        Disposed += delegate { monitor.Dispose(); tips.Dispose(); };
        // Ticks can overlap because the handler is async; the checking flag in UpdateStatus deals
        // with that.
        monitor.Tick += async delegate { await UpdateStatus(); };
        monitor.Start();
    }
    /// <summary>
    /// Any exception from Activation falls back to a neutral "License" caption and a tooltip
    /// pointing to the license details.
    /// </summary>
    private void UpdateLicenseBadge() {
        if (closing) return;
        try {
            string status = Activation.Status;
            license.Text = Activation.IsActive ? Lang.T("Лицензия", "License") : Lang.T("Активировать", "Activate");
            license.AccessibleDescription = Lang.T("Лицензия оператора. ", "Operator license. ") + status;
            tips.SetToolTip(license, license.AccessibleDescription);
        } catch (Exception) { license.Text = Lang.T("Лицензия", "License"); tips.SetToolTip(license, Lang.T("Не удалось проверить лицензию. Откройте карточку лицензии.", "Could not check the license. Open the license details.")); }
        license.Invalidate();
    }
    /// <summary>
    /// Returns true only when the dialog ends with OK. The finally block refreshes the badge on
    /// every path, including failures.
    /// </summary>
    private bool ShowLicense(bool startAfter) {
        try { using (LicenseDialog dialog = new LicenseDialog(session != null, startAfter)) return dialog.ShowDialog(this) == DialogResult.OK; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Lang.T("Лицензия оператора", "Operator license"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        finally { UpdateLicenseBadge(); }
    }
    /// <summary>
    /// Confirmation is needed only when closing would disrupt a live link: the session is armed and
    /// not closed, and either a client is online or the code stage is over. For example,
    /// waiting=true and online=false returns true at once, because an unused code can be dropped
    /// freely. The default answer is No.
    /// </summary>
    private bool AllowStop() {
        if (session != null && armed && (!waiting || online) && !Flag("closed")) return MessageBox.Show(this, Lang.T("Закрытие сеанса прервёт связь с адаптером. Диагностика уже завершена?", "Closing the session will disconnect the adapter. Have you finished diagnostics?"), Lang.T("Закрыть сеанс?", "Close session?"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        return true;
    }
    /// <summary>
    /// Shows the operator home page or the client CarView, never both, and sets the window title to
    /// match.
    /// </summary>
    private void Mode(bool op) {
        opBtn.Selected = home.Visible = op; carBtn.Selected = car.Visible = !op; opBtn.Invalidate(); carBtn.Invalidate();
        if (op) AcceptButton = null; else car.ModeVisible();
        Text = op ? Lang.T("DiagMost  ·  Оператор", "DiagMost  ·  Operator") : Lang.T("DiagMost  ·  Клиент", "DiagMost  ·  Client");
    }
    /// <summary>
    /// Enabled when the client log file exists and either no session is running or the current
    /// status reports more than zero client lines. During a session with laptop_lines=0, an old
    /// file on disk alone does not enable it.
    /// </summary>
    private void ShowLaptopStatus(long lines) { laptopLog.Enabled = File.Exists(LaptopFile) && (session == null || lines > 0); }
    /// <summary>
    /// Checks targets in this order: the folder, the connection log after a failed start with no
    /// session, the client log, then the newest J2534 log opened in the review window or in
    /// Notepad.
    /// </summary>
    private void OpenTrace(bool folder, bool review = false, bool laptop = false) {
        try {
            // The folder is created first so the shell has something to open.
            if (folder) { Directory.CreateDirectory(LogFolder); Process.Start(new ProcessStartInfo(LogFolder) { UseShellExecute = true }); return; }
            string connection = Path.Combine(LogFolder, "Connection.log");
            // This branch matches the "Connection log" caption that State sets for the same
            // conditions.
            if (!laptop && !review && failed && session == null && File.Exists(connection)) {
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + connection + "\"") { UseShellExecute = false }); return;
            }
            if (laptop) {
                if (!File.Exists(LaptopFile)) { ShowLaptopStatus(0); return; }
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + LaptopFile + "\"") { UseShellExecute = false }); return; }
            FileInfo latest = null;
            DirectoryInfo log = new DirectoryInfo(LogFolder);
            // Picks the most recently written J2534-*.log. The exact extension check means rotated
            // copies such as J2534-x86.log.1 are never chosen.
            if (log.Exists) foreach (FileInfo file in log.EnumerateFiles("J2534-*.log")) if (string.Equals(file.Extension, ".log", StringComparison.OrdinalIgnoreCase) && (latest == null || file.LastWriteTimeUtc > latest.LastWriteTimeUtc)) latest = file;
            if (latest == null) { MessageBox.Show(this, Lang.T("Журналов пока нет. Включите «Журнал J2534» и выполните запрос через DiagMost.", "No logs yet. Enable J2534 logging and send a request through DiagMost."), Lang.T("Журнал J2534", "J2534 log"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (review) LogReview.Show(this, latest.FullName);
            else Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + latest.FullName + "\"") { UseShellExecute = false });
        } catch (Exception ex) { MessageBox.Show(this, Lang.T("Не удалось открыть ", "Could not open the ") + (folder ? Lang.T("папку журналов.", "logs folder.") : Lang.T("журнал.", "log.")) + "\r\n" + ex.Message, Lang.T("Журнал J2534", "J2534 log"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// True only when the key holds a boolean true; a missing key, null or any other value gives
    /// false.
    /// </summary>
    private bool Flag(string k) { return data.ContainsKey(k) && true.Equals(data[k]); }
    /// <summary>
    /// Missing or null keys return the fallback, so L and Num see -1 for absent numbers.
    /// </summary>
    private double N(string k, double fallback = -1) { return data.ContainsKey(k) && data[k] != null ? Convert.ToDouble(data[k]) : fallback; }
    private long L(string k) { return (long)N(k); }
    /// <summary>
    /// Negative values, including missing ones, are shown as a dash instead of a number.
    /// </summary>
    private string Num(string k) { return L(k) >= 0 ? L(k).ToString("N0", Lang.Culture) : "—"; }
    private string S(string k) { return data.ContainsKey(k) ? Convert.ToString(data[k]) : ""; }
    /// <summary>
    /// Sets heading, detail and the error flag together, then repaints. The log button reads
    /// "Connection log" only for an error with no session when Connection.log exists, which is the
    /// same case OpenTrace handles first.
    /// </summary>
    private void State(string h, string d, bool error = false) {
        heading = h; detail = d; failed = error;
        openLog.Text = error && session == null && File.Exists(Path.Combine(LogFolder, "Connection.log")) ? Lang.T("Журнал соединения", "Connection log") : Lang.T("Журнал оператора", "Operator log");
        home.Invalidate();
    }
    private void ButtonState(bool open) {
        // While a session is open, the mode checkbox is hidden and the start button becomes a
        // danger-styled Close.
        directMode.Visible = !open; start.Text = open ? Lang.T("Закрыть сеанс", "Close session") : Lang.T("Создать сеанс", "Create session"); start.Accent = !open; start.Danger = open;
        // The code and copy button are visible only while waiting with a non-empty code.
        start.Invalidate(); copy.Visible = copy.Enabled = outputCode.Visible = waiting && outputCode.Text.Length > 0;
    }
    private async Task StartOperator() {
        if (session != null || !start.Enabled || closing) return;
        try {
            // Without an active license, the license dialog opens in start-after mode, and
            // creation continues only if it closes with OK.
            if (!Activation.IsActive && !ShowLicense(true)) return;
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, Lang.T("Лицензия оператора", "Operator license"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The modal dialog may have let the form close or another session start, so both are
        // checked again.
        if (closing || session != null) return;
        Operator current = new Operator();
        // The session is assigned before the await so Busy, repeated clicks and close handling all
        // see it.
        session = current; ShowLaptopStatus(0); start.Enabled = false; directMode.Visible = false;
        State(Lang.T("Создание сеанса", "Creating session"), directMode.Checked ? Lang.T("Подключаемся к серверу связи DiagMost.", "Connecting to the DiagMost server.") : Lang.T("Проверяем соединение. При необходимости включим резервный канал.", "Checking the connection. A backup channel will be used if needed."));
        try {
            string created = await current.Start(directMode.Checked);
            // The session may have been closed or the form shut while Start was running; a stale
            // result is dropped.
            if (session != current || closing) { return; }
            outputCode.Text = created;
            // armed enables polling. waiting stays false until the first status confirms the code
            // is still valid.
            armed = true; waiting = false; ButtonState(true);
            State(Lang.T("Проверяем туннель", "Checking tunnel"), Lang.T("Ждём подтверждения соединения.", "Waiting for connection confirmation."));
            // Polls immediately instead of waiting up to a second for the timer.
            await UpdateStatus();
        } catch (Exception ex) {
            if (session != current || closing) return;
            // EndOperator sets "Session closed", so the error State is applied after it to replace
            // that text.
            EndOperator(); State(Lang.T("Не удалось создать сеанс", "Could not create session"), ex.Message, true);
            MessageBox.Show(this, ex.Message, "DiagMost", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally { if (!closing) { start.Enabled = true; UpdateLicenseBadge(); } }
    }
    private void EndOperator() {
        // A new empty dictionary makes every metric fall back to dashes or defaults on the next
        // paint.
        if (session != null) session.Dispose(); quality = null; session = null; online = waiting = armed = reconnecting = false; lastLostTick = -1; pollAge.Reset(); data = new Dictionary<string, object>(); outputCode.Clear();
        ButtonState(false); ShowLaptopStatus(0); UpdateLicenseBadge(); State(Lang.T("Сеанс закрыт", "Session closed"), Lang.T("Чтобы подключить клиента, создайте новый сеанс.", "Create a new session to connect a client."));
    }

    /// <summary>
    /// Marks the link lost but keeps the session and armed, so polling continues and can recover.
    /// When paired, the current agent tick is kept so only a newer status can restore online.
    /// </summary>
    private void Unavailable(string title, string text) {
        if (Flag("paired")) lastLostTick = Math.Max(lastLostTick, L("agent_tick_ms"));
        quality = null;
        online = waiting = reconnecting = false; ButtonState(true); State(title, text, true);
        home.AccessibleDescription = title + ". " + text;
    }
    private string RouteTitle() {
        if (session == null) return Lang.T("Туннель подключён", "Tunnel connected");
        switch (session.Route) {
            case "direct": return session.DirectTitle;
            case "vps": return Lang.T("Резерв через VPS", "VPS fallback");
            case "waiting": return Lang.T("Ожидание клиента", "Waiting for client");
            case "offline": return Lang.T("Канал недоступен", "Channel unavailable");
            default: return Lang.T("Туннель подключён", "Tunnel connected");
        }
    }
    internal void RenderStatus(Dictionary<string, object> value, bool ready) {
        data = value; pollAge.Restart();
        bool stopped = Flag("closed");
        // The code is hidden once a client pairs, the session stops or the code runs out. Only
        // StartOperator sets it, so once cleared it stays cleared, and waiting remains false from
        // then on.
        if (Flag("paired") || stopped || L("code_left_s") <= 0) outputCode.Clear();
        reconnecting = Flag("paired") && !stopped && Flag("reconnecting"); if (reconnecting) lastLostTick = Math.Max(lastLostTick, L("agent_tick_ms"));
        bool direct = session != null && session.DirectMode;
        // In direct mode, a paired session whose route is offline or waiting is treated as not
        // ready, even if the tunnel check passed.
        if (direct && Flag("paired") && (session.Route == "offline" || session.Route == "waiting")) ready = false;
        // A failed tunnel is reported as unavailable unless the session already stopped or is
        // reconnecting; both of those get their own messages below.
        if (!stopped && !ready && !reconnecting) { Unavailable(direct ? Lang.T("Канал недоступен", "Channel unavailable") : Lang.T("Туннель недоступен", "Tunnel unavailable"), Flag("paired") ? Lang.T("Ожидаем восстановления. Не повторяйте текущую операцию.", "Waiting for the connection to recover. Do not repeat the operation.") : Lang.T("Код скрыт. Ждём восстановления соединения.", "Code hidden until the connection recovers.")); return; }
        // Online needs a tick newer than the last loss. For example, after a loss at tick 5000, a
        // status with agent_tick_ms 4800 stays offline, while 5200 goes online and clears the
        // loss.
        online = Flag("paired") && !reconnecting && Flag("online") && !stopped && (lastLostTick < 0 || L("agent_tick_ms") > lastLostTick); if (online) lastLostTick = -1;
        // A channel quality grade is computed only for an online direct session; otherwise it is
        // null.
        quality = online && direct ? session.Assess(L("transport_epoch")) : null;
        waiting = !stopped && !Flag("paired") && L("code_left_s") > 0 && outputCode.Text.Length > 0;
        ButtonState(true); ShowLaptopStatus(L("laptop_lines"));
        if (stopped) {
            // Every close reason except "client" is shown as an error; an unknown reason falls
            // into the generic "Connection lost".
            switch (S("close_reason")) {
                case "client": State(Lang.T("Клиент завершил сеанс", "Client ended the session"), Lang.T("Для следующего подключения потребуется новый код.", "A new code is required for the next connection.")); break;
                case "expired": State(Lang.T("Время переподключения истекло", "Reconnection timed out"), Lang.T("После завершения диагностики закройте сеанс и создайте новый.", "Once diagnostics are complete, close this session and create a new one."), true); break;
                case "outputs": State(Lang.T("Сеанс остановлен", "Session stopped"), Lang.T("При обрыве были активны выходы адаптера. Проверьте состояние автомобиля.", "Adapter outputs were active when the connection dropped. Check the vehicle."), true); break;
                case "uncertain": State(Lang.T("Результат команды неизвестен", "Command outcome unknown"), Lang.T("Сеанс остановлен. Проверьте состояние ЭБУ перед повтором операции.", "Session stopped. Check the ECU before repeating the operation."), true); break;
                case "protocol": State(Lang.T("Ошибка обмена данными", "Communication error"), Lang.T("Сеанс остановлен. Проверьте журналы обеих сторон.", "Session stopped. Check the logs on both PCs."), true); break;
                default: State(Lang.T("Связь прервана", "Connection lost"), Lang.T("Закройте сеанс и создайте новый после окончания операции.", "When the operation is complete, close the session and create a new one."), true); break;
            }
        } else if (reconnecting) {
            long left = L("resume_left"); State(Lang.T("Ждём переподключения клиента", "Waiting for the client to reconnect") + (left > 0 ? "  ·  " + Dm.Time(left).Substring(3) : ""), (ready ? Lang.T("Сеанс сохранён.", "Session retained.") : Lang.T("Туннель недоступен.", "Tunnel unavailable.")) + Lang.T(" Новый код не нужен. Не повторяйте операцию.", " No new code is needed. Do not repeat the operation."));
        } else if (online) {
            string transport = Flag("stream") ? "WebSocket" : (direct ? Lang.T("Защищённый канал", "Secure channel") : "HTTPS");
            // L returns -1 when last_job_s is missing, which means no request has been handled
            // yet.
            string last = L("last_job_s") < 0 ? Lang.T("Ожидание первого запроса", "Waiting for first request") : S("last_op") + "  ·  " + Dm.Age(L("last_job_s"));
            // The quality-based heading is used only when the battery is not paused and the client
            // is not busy; otherwise the plain route and transport line is shown.
            if (quality != null && !Flag("battery_paused") && !Flag("busy")) {
                // Maps the grade level to advice: 0 means wait, 1 means the check is complete, 2
                // means check the network, 3 or 4 means postpone writing, and anything else means
                // still measuring.
                string hint = quality.Level == 0 ? Lang.T("дождитесь оценки", "wait for assessment") : quality.Level == 2 ? Lang.T("проверьте сеть перед записью", "check the network before writing") : quality.Level == 3 || quality.Level == 4 ? Lang.T("отложите запись", "postpone writing") : quality.Level == 1 ? Lang.T("проверка завершена", "check complete") : Lang.T("ждём замеров", "measuring");
                State(Lang.T("Клиент подключён  ·  ", "Client connected  ·  ") + hint, RouteTitle() + "   /   " + quality.Text);
            } else State(Lang.T("Клиент подключён", "Client connected"), RouteTitle() + "    /    " + transport + "    /    " + last);
        }
        else if (Flag("paired")) State(Lang.T("Ожидаем отклика клиента", "Waiting for client response"), Lang.T("Связь пока не подтверждена. Не прерывайте текущую операцию.", "Connection unconfirmed. Do not interrupt the current operation."), true);
        else if (waiting) State(Lang.T("Код сеанса    ·    осталось ", "Session code    ·    time left ") + Dm.Time(L("code_left_s")).Substring(3), RouteTitle());
        else State(Lang.T("Срок кода истёк", "Code expired"), Lang.T("Закройте сеанс и создайте новый код.", "Close the session and generate a new code."), true);
        // Vehicle voltage is added to the accessible text only while online; otherwise it reads as
        // no data.
        home.AccessibleDescription = heading + ". " + detail + Lang.T(" Бортовая сеть ", " Vehicle voltage ") + (online ? Dm.Volts(L("mv")) + ". " + Dm.BatteryHint(L("mv"), L("mv_age_s"), Flag("battery_paused")) : Lang.T("нет данных", "no data"));
    }
    private async Task UpdateStatus() {
        Operator current = session;
        // Nothing is polled until StartOperator has armed the session, or after close has disarmed
        // it.
        if (current == null || !armed) return;
        // When the previous poll is still running and the last status is 4 s old or more while
        // live, the link is marked unavailable. It always repaints so the "out of date" text
        // shows.
        if (checking) { if (pollAge.IsRunning && pollAge.ElapsedMilliseconds >= 4000 && (online || waiting || reconnecting)) Unavailable(Lang.T("Статус не обновляется", "Status out of date"), Lang.T("Ждём ответа от оператора. Не начинайте новую операцию.", "Waiting for the operator to respond. Do not start a new operation.")); home.Invalidate(); return; }
        checking = true;
        try {
            if (!current.IsRunning) {
                // The stop reason and the activity state are read before EndOperator disposes the
                // session and clears data.
                string reason = current.StopReason(); bool active = online || Flag("paired"); EndOperator();
                State(active ? Lang.T("Сеанс прерван", "Session interrupted") : Lang.T("Соединение остановлено", "Connection stopped"), reason, true); return; }
            // The tunnel check and the local status request run in parallel on pool threads,
            // keeping the UI thread free.
            Task<bool> tunnel = Task.Run(delegate { return current.TunnelReady(); });
            Task<byte[]> status = Task.Run(delegate { return Http.Request(current.Loopback, "/local/status", current.HomeKey, null); });
            await Task.WhenAll(tunnel, status);
            // A result that arrives after the session changed, the form closed or the session was
            // disarmed is discarded.
            if (session != current || closing || !armed) return;
            // The status body is UTF-8 JSON, deserialized into the loose dictionary that all the
            // helpers read.
            RenderStatus(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(status.Result)), tunnel.Result);
        } catch (Exception ex) { if (session == current && !closing) { Unavailable(Lang.T("Нет данных от оператора", "No data from operator"), ex.Message); } }
        finally { checking = false; }
    }
    /// <summary>
    /// Draws the round-trip history as a 48 px sparkline starting at x=400. The vertical range is
    /// at least 30, so small jitter stays flat. For example, rtt 40, 50, 70 gives range 30, with
    /// points at x 400, 424, 448 and y 183, about 175.3, and 160.
    /// </summary>
    private void Spark(Graphics g) {
        if (!online || !data.ContainsKey("rtt")) return;
        List<float> values = new List<float>(); float max = 0, min = 1000000;
        foreach (object o in (System.Collections.IEnumerable)data["rtt"]) { float value = Convert.ToSingle(o); values.Add(value); max = Math.Max(max, value); min = Math.Min(min, value); }
        // DrawLines needs at least two points.
        if (values.Count < 2) return;
        PointF[] points = new PointF[values.Count];
        for (int i = 0; i < values.Count; i++) points[i] = new PointF(400f + i * 48f / (values.Count - 1), 183f - (values[i] - min) / Math.Max(30f, max - min) * 23f);
        using (Pen pen = new Pen(Color.FromArgb(0, 133, 122), 1.8f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round }) g.DrawLines(pen, points);
    }
    /// <summary>
    /// Levels 3 and 4 are bad, 1 is green, 2 is amber, and any other value is muted.
    /// </summary>
    private static Color ChannelColor(int level) {
        return level == 3 ? Dm.Bad : level == 1 ? Dm.Green : level == 4 ? Dm.Bad : level == 2 ? Dm.Amber : Dm.Muted;
    }
    /// <summary>
    /// Draws one metric card. When a grade with level 0 to 3 is given, 12 bar segments are drawn
    /// and the first grade.Count are filled; level 0 uses yellow.
    /// </summary>
    private static void Metric(Graphics g, int x, string title, string value, string foot, ChannelReport grade = null) {
        Dm.Box(g, x, 118, 217, 114, Dm.White, Dm.Line); Dm.T(g, title, x + 15, 126, 188, 22, 14f, Dm.Muted, true);
        Dm.T(g, value, x + 13, 147, 196, 43, 27f, Dm.Ink, true); Dm.T(g, foot, x + 15, 201, 193, 22, 13f, grade == null ? Dm.Muted : ChannelColor(grade.Level), grade != null);
        if (grade != null && grade.Level >= 0 && grade.Level <= 3) for (int i = 0; i < 12; i++) using (SolidBrush b = new SolidBrush(i < grade.Count ? (grade.Level == 0 ? Dm.Yellow : ChannelColor(grade.Level)) : Dm.Line)) g.FillRectangle(b, x + 15 + i * 16, 192, 12, 4);
    }
    private void PaintEvents(Graphics g) {
        Dm.Box(g, 20, 246, 552, 230); Dm.T(g, Lang.T("События сеанса", "Session events"), 37, 253, 220, 34, 17f, Dm.Ink, true); Dm.Rule(g, 37, 295, 516);
        // Rows are 28 px apart starting at y=300. The loop breaks once y passes 450, so at most
        // six rows fit (300 through 440).
        int y = 300;
        if (data.ContainsKey("events") && data["events"] != null)
            foreach (object o in (System.Collections.IEnumerable)data["events"]) {
                // Entries that are not dictionaries are skipped; the casts that follow expect
                // string kind, op, sid and at values.
                var item = o as Dictionary<string, object>; if (item == null) continue;
                string kind = (string)item["kind"], op = (string)item["op"], sid = (string)item["sid"]; string tag = Lang.T("СЕАНС", "SESSION"), detailValue = "", label = op; Color color = Dm.Muted;
                // tx and rx rows show the direction, the SID when it is non-empty, and the byte
                // size.
                if (kind == "tx" || kind == "rx") { tag = kind.ToUpperInvariant(); color = kind == "tx" ? Color.FromArgb(35, 87, 174) : Dm.Green; label = kind == "tx" ? Lang.T("Отправка", "Send") : Lang.T("Приём", "Receive"); if (sid != "") label += "    ·    SID " + sid; detailValue = item["size"] + Lang.T(" Б", " B"); }
                else if (kind == "warn" || kind == "error") {
                    bool warning = kind == "warn"; tag = warning ? Lang.T("ОЖИД.", "WAIT") : Lang.T("СБОЙ", "ERROR"); color = warning ? Dm.Amber : Dm.Bad;
                    // A warn row with rc equal to 16 is labelled "Buffer empty", and any other
                    // warn row "Read timeout"; error rows keep the op name.
                    label = warning ? (Convert.ToInt32(item["rc"]) == 16 ? Lang.T("Буфер пуст", "Buffer empty") : Lang.T("Тайм-аут чтения", "Read timeout")) : op;
                    detailValue = Lang.T("код ", "code ") + item["rc"];
                } else switch (op) {
                    case "SessionStart": label = Lang.T("Клиент подключён", "Client connected"); break;
                    case "SessionEnd": label = Lang.T("Сеанс завершён", "Session ended"); break;
                    case "SessionInterrupted": label = Lang.T("Связь прервалась", "Connection interrupted"); color = Dm.Amber; break;
                    case "SessionResumed": label = Lang.T("Связь восстановлена", "Connection restored"); color = Dm.Green; break;
                    case "Open": label = Lang.T("Адаптер открыт", "Adapter opened"); break;
                    case "Close": label = Lang.T("Адаптер закрыт", "Adapter closed"); break;
                    case "Connect": label = Lang.T("Канал J2534 открыт", "J2534 channel opened"); break;
                    case "Disconnect": label = Lang.T("Канал J2534 закрыт", "J2534 channel closed"); break;
                    case "SetProgrammingVoltage": label = Lang.T("Команда напряжения", "Voltage command"); break;
                    case "ReadVersion": label = Lang.T("Получена версия адаптера", "Adapter version received"); break;
                }
                Dm.T(g, (string)item["at"], 38, y, 80, 28, 14f, Dm.Muted, false, false, true); Dm.T(g, tag, 131, y, 68, 28, 12f, color, true); Dm.T(g, label, 201, y, 242, 28, 14f, Dm.Ink); Dm.T(g, detailValue, 440, y, 112, 28, 14f, color, true, true);
                y += 28; if (y > 450) break;
            }
        // y is still 300 only when no row was drawn, which covers a missing list, an empty list or
        // only skipped entries.
        if (y == 300) { Dm.T(g, Lang.T("Пока нет событий", "No events yet"), 38, 336, 490, 30, 16f, Dm.Ink, true); Dm.T(g, Lang.T("Здесь появятся запросы, ответы и коды драйвера.", "Requests, responses and driver codes will appear here."), 38, 366, 495, 28, 14f); }
    }
    private void PaintHome(object sender, PaintEventArgs e) {
        Graphics g = e.Graphics;
        // updated means online with a status less than 5 s old; most cards show live values only
        // when this is true.
        long pollAgeSeconds = pollAge.ElapsedMilliseconds / 1000; bool updated = online && pollAgeSeconds < 5;
        // The dot colour follows this priority: error red, then fresh status (green, or the grade
        // colour), then yellow while waiting or reconnecting, then muted.
        Dm.Box(g, 20, 16, 904, 88); Dm.Dot(g, 47, 45, failed ? Dm.Bad : updated ? (quality == null ? Dm.Green : ChannelColor(quality.Level)) : waiting || reconnecting ? Dm.Yellow : Dm.Muted);
        // A stale online status replaces the heading. The heading width shrinks to leave room for
        // the mode checkbox or the code box.
        Dm.T(g, online && !updated ? Lang.T("Статус не обновляется", "Status out of date") : heading, 66, 26, directMode.Visible ? 392 : (waiting ? 480 : 640), 36, 20f, failed ? Dm.Bad : updated && quality != null && quality.Level >= 2 && !Flag("battery_paused") ? ChannelColor(quality.Level) : Dm.Ink, true);
        if (waiting) Dm.T(g, detail, 278, 60, 264, 25, 14f, Dm.Muted, false, true);
        else Dm.T(g, online && !updated ? Lang.T("Проверяем соединение с локальным сервером…", "Checking the local server connection…") : detail, 66, 58, 650, 28, 14f);
        // The reported voltage age is advanced by the seconds since the last poll, so it keeps
        // growing between updates; -1 stays unknown.
        Dm.VoltPanel(g, 20, 118, 217, 114, L("mv"), L("mv_age_s") < 0 ? -1 : L("mv_age_s") + pollAgeSeconds, updated, updated && Flag("battery_paused"));
        // The stream average is preferred as ping, with idle ping used when the average is not
        // positive.
        bool stream = updated && Flag("stream"); double ping = N("stream_ms"); ping = ping > 0 ? ping : N("idle_ms"); bool direct = updated && session != null && session.DirectMode;
        ChannelReport grade = direct ? quality : null; int liveMs = grade == null ? 0 : grade.Current; bool measured = liveMs > 0;
        // In direct mode the live grade value is shown, or a dash until it is measured; otherwise
        // the stream ping is shown. The footer names where the number came from.
        Metric(g, 249, Lang.T("Задержка", "Latency"), measured ? liveMs + Lang.T(" мс", " ms") : grade != null ? "—" : (stream && ping > 0 ? ping.ToString("0", Lang.Culture) + Lang.T(" мс", " ms") : "—"), !updated ? Lang.T("Нет соединения", "Offline") : grade != null ? grade.Label : (!stream ? (direct ? Lang.T("Ожидание замера", "Waiting for data") : Lang.T("Режим HTTPS", "HTTPS mode")) : (N("stream_ms") > 0 ? Lang.T("Средняя по каналу", "Channel average") : (ping > 0 ? Lang.T("Пинг в простое", "Idle ping") : Lang.T("Ожидание замера", "Waiting for data")))), grade);
        // The sparkline is drawn only for streamed, non-direct sessions, because the graded card
        // uses that space for its bar.
        if (stream && grade == null) Spark(g);
        Metric(g, 478, Lang.T("Скорость приёма", "Receive rate"), updated ? Dm.SizeText(N("rx_bps")) + Lang.T("/с", "/s") : "—", updated ? Lang.T("За 5 с  ·  всего ", "5 s average  ·  total ") + Dm.SizeText(N("rx_bytes")) : Lang.T("За последние 5 с", "Last 5 seconds"));
        // The footer names the transport while updated, "Ended" after a close, and otherwise the
        // time since connection.
        Metric(g, 707, Lang.T("Время сеанса", "Session time"), Dm.Time(L("session_s")), updated ? (Flag("stream") ? "WebSocket" : (direct ? "TLS" : "HTTPS")) + (Flag("compact") ? Lang.T("  ·  компактный", "  ·  compact") : "") : Flag("closed") ? Lang.T("Завершён", "Ended") : Lang.T("С момента подключения", "Since connection"));
        PaintEvents(g);
        Dm.Box(g, 586, 246, 338, 230); Dm.T(g, Lang.T("Обмен J2534", "J2534 activity"), 603, 253, 290, 34, 17f, Dm.Ink, true); Dm.Rule(g, 604, 295, 302);
        string[] labels = { Lang.T("Вызовы J2534", "J2534 calls"), Lang.T("Отправлено  /  принято", "Sent  /  received"), Lang.T("Чтения из буфера", "Buffered reads"), Lang.T("Доп. приём", "Extra frames"), Lang.T("Пусто или тайм-аут", "Empty or timed out"), Lang.T("Ошибки драйвера", "Driver errors") };
        string[] values = { Num("calls"), Num("tx") + "  /  " + Num("rx"), Num("hits"), Num("late_frames"), Num("empty"), Num("errors") };
        for (int i = 0; i < 6; i++) {
            int y = 300 + i * 28;
            Dm.T(g, labels[i], 603, y, 182, 28, 14f);
            // The driver error count turns red and the empty/timeout count amber when either is
            // non-zero.
            Dm.T(g, values[i], 776, y, 130, 28, 14f, i == 5 && L("errors") > 0 ? Dm.Bad : (i == 4 && L("empty") > 0 ? Dm.Amber : Dm.Ink), true, true);
        }
        Dm.Box(g, 20, 490, 904, 78);
        // Shows the live client line count when there is one; otherwise the button state decides
        // between "previous log available" and "no entries".
        Dm.T(g, L("laptop_lines") > 0 ? Lang.T("От клиента · ", "Client log · ") + Num("laptop_lines") + Lang.T(" строк", " lines") : (laptopLog.Enabled ? Lang.T("Доступен прошлый журнал", "Previous log available") : Lang.T("Нет записей от клиента", "No client log entries")), 38, 525, 277, 28, 13f);
    }
}
