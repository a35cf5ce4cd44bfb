/*
 * Runs an operator window that switches between an operator panel and a client view, creates and
 * closes an operator session, and shows that session's live status. A one-second timer calls
 * UpdateStatus. It asks the session whether its tunnel is ready and, in parallel, fetches the
 * local status JSON, then hands both to RenderStatus. RenderStatus stores the dictionary in data,
 * derives the online and waiting flags and the heading text, and triggers PaintHome, which reads
 * everything back through Flag, N, L, Num and S. StartOperator sets armed only after a code
 * arrives, and polling does nothing until then. EndOperator resets all session state in one place.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal sealed class MainForm : Shell {
    private readonly Surface home;
    private readonly ActionButton opBtn, carBtn, license, start, copy, review, openLog, laptopLog, folderBtn;
    private readonly CheckBox trace;
    private readonly TextBox outputCode;
    private readonly System.Windows.Forms.Timer monitor;
    /// <summary>
    /// Restarted by every RenderStatus, so its elapsed time is the age of the last good status. The
    /// 4000 ms copy and staleness checks and the 5 s live test in PaintHome all measure from it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch pollAge = new System.Diagnostics.Stopwatch();
    private readonly ToolTip tips = new ToolTip();
    private readonly CarView car;
    /// <summary>
    /// The LOCALAPPDATA variable wins, and the known-folder lookup is used only when the variable
    /// is unset.
    /// </summary>
    private static readonly string AppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string DataFolder = System.IO.Path.Combine(AppData, "DiagMost");
    /// <summary>
    /// Tracing is on when this file is absent and off when it exists. The file's content is never
    /// read.
    /// </summary>
    private static readonly string TraceMarker = System.IO.Path.Combine(DataFolder, "trace.disabled");
    private static readonly string LogFolder = System.IO.Path.Combine(DataFolder, "Logs");
    private static readonly string LaptopFile = System.IO.Path.Combine(LogFolder, "Laptop.log");
    private Operator session;
    /// <summary>
    /// checking blocks overlapping polls, closing is set once the form has closed, failed mirrors
    /// the last State call, and armed becomes true only after Start returned a code.
    /// </summary>
    private bool checking, closing, online, failed, waiting, armed;
    /// <summary>
    /// The agent tick at which a paired link was last seen lost, or -1 for none. RenderStatus
    /// refuses to call the link online again until a later tick arrives.
    /// </summary>
    private long lastLostTick = -1;
    private string heading = "Сеанс не создан", detail = "Создайте сеанс и передайте код клиенту.";
    /// <summary>
    /// The last status dictionary. It is replaced whole, never edited, so an empty one makes every
    /// helper return its fallback.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, object> data = new System.Collections.Generic.Dictionary<string, object>();

    /// <summary>
    /// Copies a fixed list of files from the folder named by oldRoot into the data folder, once per
    /// root. A file is copied only when the source exists and the target does not, and nothing is
    /// overwritten because File.Copy is called with overwrite false. Exceptions propagate to the
    /// constructor's catch.
    /// </summary>
    internal static void ImportOldData(string root) {
        var oldRoot = System.IO.Path.Combine(root, "J2534 Connect");
        var marker = System.IO.Path.Combine(root, "DiagMost", ".imported-v061");
        // Nothing to do when there is no source folder or the marker says an import already ran.
        if (!System.IO.Directory.Exists(oldRoot) || System.IO.File.Exists(marker)) return;
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "DiagMost"));
        foreach (string relative in new string[] { "trace.disabled", "Logs\\J2534-x86.log", "Logs\\J2534-x86.log.1", "Logs\\J2534-x64.log", "Logs\\J2534-x64.log.1", "Logs\\Laptop.log", "Logs\\Laptop.log.1" }) {
            string source = System.IO.Path.Combine(oldRoot, relative);
            string target = System.IO.Path.Combine(root, "DiagMost", relative);
            if (System.IO.File.Exists(source) && !System.IO.File.Exists(target)) {
                // Entries under Logs need that subfolder created before the copy.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                System.IO.File.Copy(source, target, false);
            }
        }
        // The marker is written only after the loop finishes. A failure mid-way leaves no marker,
        // so the next start retries and skips the targets already copied.
        System.IO.File.WriteAllText(marker, "0.8.6");
    }

    /// <summary>
    /// True while the operator panel is the one showing, as set by Mode.
    /// </summary>
    protected override bool OperatorGuide { get { return opBtn.Selected; } }

    /// <summary>
    /// The import runs first because it may bring in trace.disabled, which the trace checkbox reads
    /// further down.
    /// </summary>
    public MainForm(bool operatorMode) : base(944, false) {
        try { ImportOldData(AppData); } catch (Exception ex) { detail = "Не удалось импортировать прежние журналы. " + ex.Message; }

        home = new Surface();
        opBtn = new ActionButton("Оператор", false) { Nav = true };
        carBtn = new ActionButton("Клиент", false) { Nav = true };
        license = new ActionButton("Лицензия", false) { Nav = true };
        start = new ActionButton("Создать сеанс", true);
        copy = new ActionButton("Скопировать код");
        review = new ActionButton("Сводка событий");
        openLog = new ActionButton("Журнал оператора");
        laptopLog = new ActionButton("Журнал клиента");
        folderBtn = new ActionButton("Папка журналов");
        trace = new CheckBox { Text = "Записывать журнал J2534", BackColor = Dm.White };
        outputCode = new TextBox {
            AccessibleName = "Код сеанса", ReadOnly = true, BackColor = Dm.White,
            BorderStyle = BorderStyle.None, Font = Dm.F(14, false, true), Visible = false
        };
        // Timer ticks run on the UI thread, so UpdateStatus and the fields it touches need no
        // locking.
        monitor = new System.Windows.Forms.Timer { Interval = 1000 };

        Dm.Put(header, opBtn, 260, 0, 128, 64);
        Dm.Put(header, carBtn, 388, 0, 112, 64);
        Dm.Put(header, license, 500, 0, 159, 64);
        AddGuide(659, 131);
        license.Click += delegate { ShowLicense(false); };
        UpdateLicenseBadge();
        opBtn.Click += delegate { Mode(true); };
        carBtn.Click += delegate { Mode(false); };

        Dm.Put(content, home, 0, 0, 944, 586);
        Dm.Put(home, outputCode, 69, 65, 474, 23);
        Dm.Put(home, copy, 558, 38, 161, 42);
        Dm.Put(home, start, 732, 38, 172, 42);
        Dm.Put(home, review, 398, 256, 158, 32);
        Dm.Put(home, trace, 39, 499, 245, 26);
        Dm.Put(home, openLog, 321, 506, 192, 38);
        Dm.Put(home, laptopLog, 523, 506, 190, 38);
        Dm.Put(home, folderBtn, 723, 506, 180, 38);
        tips.SetToolTip(outputCode, "Код предназначен для одного клиента.");
        laptopLog.AccessibleDescription = "Открыть журнал с ПК клиента.";
        tips.SetToolTip(laptopLog, laptopLog.AccessibleDescription);
        tips.SetToolTip(review, "Открыть отклонения, коды драйвера и ответы ожидания из журнала J2534.");

        // The checkbox starts from the marker's absence.
        trace.Checked = !System.IO.File.Exists(TraceMarker);
        // Click fires after the checkbox has toggled itself, so Checked is already the new wish.
        // Checked deletes the marker, and unchecked creates an empty one.
        trace.Click += delegate {
            try {
                if (trace.Checked) {
                    System.IO.File.Delete(TraceMarker);
                } else {
                    System.IO.Directory.CreateDirectory(DataFolder);
                    // OpenOrCreate leaves an existing marker untouched, and the empty using block
                    // only ensures the file exists.
                    using (System.IO.File.Open(TraceMarker, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {}
                }
            } catch (Exception ex) {
                // On failure the checkbox is resynced to the real file state, so it never shows a
                // setting that was not applied.
                trace.Checked = !System.IO.File.Exists(TraceMarker);
                System.Windows.Forms.MessageBox.Show(this, ex.Message, "Журнал J2534");
            }
        };
        openLog.Click += delegate { OpenTrace(false); };
        folderBtn.Click += delegate { OpenTrace(true); };
        laptopLog.Click += delegate { OpenTrace(false, false, true); };
        review.Click += delegate { OpenTrace(false, true); };
        start.Enabled = Operator.Installed;
        if (!start.Enabled) detail = "Установите компонент «Оператор», чтобы создать сеанс.";
        // The same button both opens and closes a session. With a session present it asks
        // AllowStop and only then ends it.
        start.Click += async delegate {
            if (session != null) { if (AllowStop()) EndOperator(); return; }
            await StartOperator();
        };
        copy.Click += async delegate {
            // Copying is allowed only while a code is offered and the status is under 4 s old.
            // This keeps a possibly expired code off the clipboard.
            if (!waiting || !pollAge.IsRunning || pollAge.ElapsedMilliseconds >= 4000 || string.IsNullOrEmpty(outputCode.Text)) return;
            try {
                // The clipboard throws ExternalException when another process holds it. The
                // fallback selects the code so the user can copy it by hand.
                System.Windows.Forms.Clipboard.SetText(outputCode.Text);
                copy.Text = "Скопировано";
                await System.Threading.Tasks.Task.Delay(1600);
                // The label is restored after 1.6 s, unless the form has closed in the meantime.
                if (!closing) copy.Text = "Скопировать код";
            } catch (System.Runtime.InteropServices.ExternalException) { outputCode.SelectAll(); outputCode.Focus(); }
        };
        home.Paint += PaintHome;
        // With no session, zero lines still enables the client-log button whenever the file
        // exists.
        ShowLaptopStatus(0);
        copy.Visible = copy.Enabled = false;
        // Only a close started by the user can be vetoed. Other close reasons skip the prompt.
        FormClosing += (object s, FormClosingEventArgs e) => {
            if (e.CloseReason == CloseReason.UserClosing && !AllowStop()) e.Cancel = true;
        };

        // The client view occupies the same rectangle as home, and Mode shows exactly one of them.
        car = new CarView(this, 944);
        Dm.Put(content, car, 0, 0, 944, 586);
        // The predicate reports busy while a session is open or the client view is busy.
        Dm.Put(header, new UpdateButton(this, "operator",
               delegate { return session != null || car.Busy; },
               Activation.DownloadProof), 790, 0, 154, 64);

        // Called only after car exists, because Mode touches it.
        Mode(operatorMode);
        // closing is set first so pending async continuations in StartOperator, copy and
        // UpdateStatus bail out, then the timer stops and the session is disposed.
        FormClosed += delegate { closing = true; monitor.Stop(); EndOperator(); };
        Disposed += delegate { monitor.Dispose(); tips.Dispose(); };
        // Overlapping ticks are possible because the handler awaits. UpdateStatus handles them
        // with its checking flag.
        monitor.Tick += async delegate { await UpdateStatus(); };
        monitor.Start();
    }

    /// <summary>
    /// Button text follows Activation.IsActive. Any exception while reading activation falls back
    /// to a neutral label and a tooltip pointing to the license card.
    /// </summary>
    private void UpdateLicenseBadge() {
        if (closing) return;
        try {
            string text = Activation.Status;
            license.Text = Activation.IsActive ? "Лицензия" : "Активировать";
            license.AccessibleDescription = "Лицензия оператора. " + text;
            tips.SetToolTip(license, license.AccessibleDescription);
        } catch (Exception) {
            license.Text = "Лицензия";
            tips.SetToolTip(license, "Не удалось проверить лицензию. Откройте карточку лицензии.");
        }
        license.Invalidate();
    }

    /// <summary>
    /// Returns true only when the dialog closes with OK. The finally block refreshes the badge on
    /// every path, including errors.
    /// </summary>
    private bool ShowLicense(bool startAfter) {
        try {
            using (var dialog = new LicenseDialog(session != null, startAfter))
                return dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK;
        } catch (Exception ex) {
            System.Windows.Forms.MessageBox.Show(this, ex.Message, "Лицензия оператора",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return false;
        } finally { UpdateLicenseBadge(); }
    }

    /// <summary>
    /// Without a session, or before a code was issued, there is nothing to interrupt. A code still
    /// offered with no client online also closes without asking.
    /// </summary>
    private bool AllowStop() {
        if (session == null || !armed) return true;
        if (waiting && !online) return true;
        // A status already marked closed skips the prompt. Otherwise the user must confirm, and
        // the default button is No.
        return Flag("closed") || System.Windows.Forms.MessageBox.Show(
            this,
            "Закрытие сеанса прервёт связь с адаптером. Диагностика уже завершена?",
            "Закрыть сеанс?",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Warning,
            System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes;
    }

    private void Mode(bool op) {
        opBtn.Selected = home.Visible = op;
        carBtn.Selected = car.Visible = !op;
        opBtn.Invalidate(); carBtn.Invalidate();
        // Operator mode clears AcceptButton, and the client view gets its ModeVisible call
        // instead.
        if (op) AcceptButton = null;
        else car.ModeVisible();
        Text = op ? "DiagMost  ·  Оператор" : "DiagMost  ·  Клиент";
    }

    /// <summary>
    /// With no session the button follows the file alone. During a session it also needs lines &gt;
    /// 0 in the status, so an earlier file stays hidden until the client sends something.
    /// </summary>
    private void ShowLaptopStatus(long lines) {
        laptopLog.Enabled = System.IO.File.Exists(LaptopFile) && (session == null || lines > 0);
    }

    /// <summary>
    /// Checks run in priority order: the folder, the connection log after a failed start, the
    /// client log, then the newest trace log, opened in LogReview or Notepad.
    /// </summary>
    private void OpenTrace(bool folder, bool review = false, bool laptop = false) {
        try {
            if (folder) { System.IO.Directory.CreateDirectory(LogFolder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LogFolder) { UseShellExecute = true }); return; }
            // After a failed start with no session, the operator-log button opens Connection.log.
            // This matches the label State gives that button under the same conditions.
            if (!laptop && !review && failed && session == null && System.IO.File.Exists(System.IO.Path.Combine(LogFolder, "Connection.log")))
                { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(System.Environment.SystemDirectory, "notepad.exe"), "\"" + System.IO.Path.Combine(LogFolder, "Connection.log") + "\"") { UseShellExecute = false }); return; }
            if (laptop) {
                // The file has vanished since the button was enabled, so the button state is
                // refreshed instead.
                if (!System.IO.File.Exists(LaptopFile)) { ShowLaptopStatus(0); return; }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(System.Environment.SystemDirectory, "notepad.exe"), "\"" + LaptopFile + "\"") { UseShellExecute = false });
                return;
            }
            System.IO.FileInfo best = null;
            System.IO.DirectoryInfo folderInfo = new System.IO.DirectoryInfo(LogFolder);
            // The Extension test keeps only names ending exactly in .log. The newest
            // LastWriteTimeUtc wins, so whichever of the x86 or x64 logs was written last is
            // opened.
            if (folderInfo.Exists)
                foreach (System.IO.FileInfo item in folderInfo.EnumerateFiles("J2534-*.log"))
                    if (string.Equals(item.Extension, ".log", System.StringComparison.OrdinalIgnoreCase) && (best == null || item.LastWriteTimeUtc > best.LastWriteTimeUtc)) best = item;
            if (best == null) { System.Windows.Forms.MessageBox.Show(this, "Журналов пока нет. Включите «Журнал J2534» и выполните запрос через DiagMost.", "Журнал J2534", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }
            if (review) LogReview.Show(this, best.FullName);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(System.Environment.SystemDirectory, "notepad.exe"), "\"" + best.FullName + "\"") { UseShellExecute = false });
        } catch (Exception ex) {
            System.Windows.Forms.MessageBox.Show(this, "Не удалось открыть " + (folder ? "папку журналов." : "журнал.") + "\r\n" + ex.Message, "Журнал J2534", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// True only for a boxed bool true. A missing key, a null, or the string "true" all give false.
    /// </summary>
    private bool Flag(string k) { object v; return data.TryGetValue(k, out v) && true.Equals(v); }
    /// <summary>
    /// A missing key or null gives the fallback, -1 by default. Numbers of any boxed numeric type
    /// are converted, and a non-numeric string throws.
    /// </summary>
    private double N(string k, double fallback = -1) { object v; return !data.TryGetValue(k, out v) || v == null ? fallback : Convert.ToDouble(v); }
    /// <summary>
    /// Truncates toward zero, so a missing key reads as -1.
    /// </summary>
    private long L(string k) { return (long)N(k); }
    /// <summary>
    /// Negative or missing values show a dash. Others use N0, grouped with no decimals, in Dm.Ru
    /// formatting.
    /// </summary>
    private string Num(string k) { return L(k) >= 0 ? L(k).ToString("N0", Dm.Ru) : "—"; }
    /// <summary>
    /// Missing keys and null values both become an empty string.
    /// </summary>
    private string S(string k) { object v; return data.TryGetValue(k, out v) ? Convert.ToString(v) : ""; }

    /// <summary>
    /// Stores the text and error flag for PaintHome and repaints. The log-button label follows the
    /// same rule OpenTrace uses to pick Connection.log.
    /// </summary>
    private void State(string h, string d, bool error = false) {
        heading = h; detail = d; failed = error; home.Invalidate();
        openLog.Text = error && session == null && System.IO.File.Exists(System.IO.Path.Combine(LogFolder, "Connection.log"))
            ? "Журнал соединения" : "Журнал оператора";
    }

    /// <summary>
    /// The code box and copy button appear only while a code is being offered and is non-empty.
    /// </summary>
    private void ButtonState(bool open) {
        start.Text = open ? "Закрыть сеанс" : "Создать сеанс";
        start.Accent = !open; start.Danger = open; start.Invalidate();
        copy.Visible = copy.Enabled = outputCode.Visible = waiting && outputCode.Text.Length > 0;
    }

    /// <summary>
    /// Returns early if a session exists, the button is disabled, or the form is closing. Without
    /// an active license it opens the license dialog and continues only on OK.
    /// </summary>
    private async System.Threading.Tasks.Task StartOperator() {
        if (session != null || !start.Enabled || closing) return;
        try {
            if (!Activation.IsActive && !ShowLicense(true)) return;
        } catch (Exception ex) {
            System.Windows.Forms.MessageBox.Show(this, ex.Message, "Лицензия оператора", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            return;
        }
        // Checked again because the modal dialog let other events run, such as a close or another
        // start.
        if (closing || session != null) return;
        var current = new Operator();
        // The session is published before awaiting, so the guards above and the button's stop path
        // see it at once.
        session = current;
        ShowLaptopStatus(0);
        start.Enabled = false;
        State("Создание сеанса", "Проверяем соединение. При необходимости включим резервный канал.", false);
        try {
            string code = await current.Start();
            // If EndOperator or a close ran during the await, this start is stale and its code is
            // dropped.
            if (session != current || closing) return;
            outputCode.Text = code;
            // waiting stays false until the first RenderStatus confirms the code is still valid.
            armed = true; waiting = false;
            ButtonState(true);
            State("Проверяем туннель", "Ждём подтверждения соединения.", false);
            // Polls immediately instead of waiting up to one timer interval.
            await UpdateStatus();
        } catch (Exception ex) {
            if (session != current || closing) return;
            // EndOperator writes its own closed text, so the error State has to come after it to
            // be the one shown.
            EndOperator();
            State("Не удалось создать сеанс", ex.Message, true);
            System.Windows.Forms.MessageBox.Show(this, ex.Message, "DiagMost", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
        } finally {
            if (!closing) start.Enabled = true;
            UpdateLicenseBadge();
        }
    }

    /// <summary>
    /// Disposes the session and returns every session field, the status data and the buttons to
    /// their idle state. With no session it still resets the UI.
    /// </summary>
    private void EndOperator() {
        if (session != null) session.Dispose();
        session = null; online = false; waiting = false; armed = false; lastLostTick = -1;
        pollAge.Reset();
        data = new System.Collections.Generic.Dictionary<string, object>();
        outputCode.Clear(); ButtonState(false); ShowLaptopStatus(0); UpdateLicenseBadge();
        State("Сеанс закрыт", "Чтобы подключить клиента, создайте новый сеанс.", false);
    }

    private void Unavailable(string title, string text) {
        // Only a paired link records a loss tick. Math.Max keeps the latest, so with a loss at
        // tick 5000, a later status needs agent_tick_ms above 5000, such as 6000, before it counts
        // as online.
        if (Flag("paired")) lastLostTick = Math.Max(lastLostTick, L("agent_tick_ms"));
        online = false; waiting = false;
        ButtonState(true); State(title, text, true);
        home.AccessibleDescription = title + ". " + text;
    }

    /// <summary>
    /// ready is the tunnel check result from the same poll. data is replaced before any flag is
    /// derived, so every helper below reads the new status.
    /// </summary>
    internal void RenderStatus(System.Collections.Generic.Dictionary<string, object> value, bool ready) {
        data = value; pollAge.Restart();
        bool closed = Flag("closed"), paired = Flag("paired");
        // Once paired, closed or expired, the code is cleared for good, because only StartOperator
        // ever fills the box. A missing code_left_s reads as -1 and also clears it.
        if (paired || closed || L("code_left_s") <= 0) outputCode.Clear();
        if (!closed && !ready) { Unavailable("Туннель недоступен", paired ? "Ожидаем восстановления. Не повторяйте текущую операцию." : "Код скрыт. Ждём восстановления соединения."); return; }
        // Online requires paired, online and not closed, and an agent tick newer than any recorded
        // loss.
        online = paired && Flag("online") && !closed && (lastLostTick < 0 || L("agent_tick_ms") > lastLostTick);
        if (online) lastLostTick = -1;
        // A code counts as offered only while unpaired, unexpired, and still present in the box.
        waiting = !closed && !paired && L("code_left_s") > 0 && outputCode.Text.Length > 0;
        ButtonState(true); ShowLaptopStatus(L("laptop_lines"));
        if (closed) State("Связь прервана", "Закройте сеанс и создайте новый после окончания операции.", true);
        else if (online) {
            string mode = Flag("stream") ? "WebSocket" : "HTTPS";
            // A negative or missing last_job_s means no request has been handled yet.
            string last = L("last_job_s") < 0 ? "Ожидание первого запроса" : S("last_op") + "  ·  " + Dm.Age(L("last_job_s"));
            State("Клиент подключён", (session != null && session.UsingBackup ? "Резерв через VPS" : "Туннель подключён") + "    /    " + mode + "    /    " + last, false);
        }
        else if (paired) State("Ожидаем отклика клиента", "Связь пока не подтверждена. Не прерывайте текущую операцию.", true);
        else if (waiting) State("Код сеанса    ·    осталось " + Dm.Time(L("code_left_s")).Substring(3) + (session != null && session.UsingBackup ? "    ·    Резерв через VPS" : "    ·    Туннель подключён"), "", false);
        else State("Срок кода истёк", "Закройте сеанс и создайте новый код.", true);
        // Voltage and battery text are included only while online. Otherwise the description says
        // no data.
        home.AccessibleDescription = heading + ". " + detail + " Бортовая сеть " + (online ? Dm.Volts(L("mv")) + ". " + Dm.BatteryHint(L("mv"), L("mv_age_s"), Flag("battery_paused")) : "нет данных");
    }

    /// <summary>
    /// Snapshots session so that later comparisons detect a session that was closed or replaced
    /// during the awaits.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateStatus() {
        var current = session;
        if (current == null || !armed) return;
        if (checking) {
            // While a previous poll is still running, the only action is to flag staleness. That
            // happens once 4 s pass without a RenderStatus while online or offering a code.
            if (pollAge.IsRunning && pollAge.ElapsedMilliseconds >= 4000 && (online || waiting))
                Unavailable("Статус не обновляется", "Ждём ответа от оператора. Не начинайте новую операцию.");
            home.Invalidate(); return;
        }
        checking = true;
        try {
            if (!current.IsRunning) {
                // wasOnline is captured before EndOperator clears online and data.
                string reason = current.StopReason(); bool wasOnline = online || Flag("paired");
                // The State after EndOperator replaces its generic text with the stop reason.
                EndOperator(); State(wasOnline ? "Сеанс прерван" : "Соединение остановлено", reason, true);
                return;
            }
            // Both checks run on pool threads so a slow tunnel or HTTP call does not block the UI.
            // An exception in either surfaces at WhenAll and lands in the catch.
            var activeTask = System.Threading.Tasks.Task.Run(() => current.TunnelReady());
            var statusTask = System.Threading.Tasks.Task.Run(() => Http.Request(current.Loopback, "/local/status", current.HomeKey, null));
            await System.Threading.Tasks.Task.WhenAll(activeTask, statusTask);
            if (session != current || closing) return;
            RenderStatus(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(statusTask.Result)), activeTask.Result);
        } catch (Exception ex) {
            // Failures from a session that has already been replaced, or raised while closing, are
            // ignored.
            if (session == current && !closing) Unavailable("Нет данных от оператора", ex.Message);
        }
        finally { checking = false; }
    }

    /// <summary>
    /// Draws the rtt history as a sparkline 48 px wide between x 400 and 448, rising up to 23 px
    /// from baseline 183. The vertical range is at least 30, so small jitter stays nearly flat: for
    /// 50, 60 and 80, 80 sits at y 160 and 60 at about 175.3.
    /// </summary>
    private void Spark(System.Drawing.Graphics g) {
        object v; if (!online || !data.TryGetValue("rtt", out v)) return;
        System.Collections.Generic.List<float> values = new System.Collections.Generic.List<float>();
        float max = 0, min = 1000000;
        foreach (object item in (System.Collections.IEnumerable)v) { float f = Convert.ToSingle(item); values.Add(f); max = Math.Max(max, f); min = Math.Min(min, f); }
        // DrawLines needs at least two points.
        if (values.Count < 2) return;
        System.Drawing.PointF[] p = new System.Drawing.PointF[values.Count];
        for (int i = 0; i < values.Count; i++) p[i] = new System.Drawing.PointF(400 + i / (float)(values.Count - 1) * 48, 183 - (values[i] - min) / Math.Max(30f, max - min) * 23);
        using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(0, 133, 122), 1.8f)) { pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round; g.DrawLines(pen, p); }
    }
    /// <summary>
    /// Draws one metric card at column x with a fixed top of 118, holding a title, a large value
    /// and a footer.
    /// </summary>
    private static void Metric(System.Drawing.Graphics g, int x, string title, string value, string foot) {
        Dm.Box(g, x, 118, 217, 114, Dm.White, Dm.Line, 10);
        Dm.T(g, title, x + 15, 126, 188, 22, 14, Dm.Muted, true);
        Dm.T(g, value, x + 13, 147, 196, 43, 27, Dm.Ink, true);
        Dm.T(g, foot, x + 15, 201, 193, 22, 13, Dm.Muted);
    }
    /// <summary>
    /// Rows are 28 px apart starting at y 300, and the loop stops once y passes 450, so at most six
    /// events are drawn.
    /// </summary>
    private void PaintEvents(System.Drawing.Graphics g) {
        Dm.Box(g, 20, 246, 552, 230, Dm.White, Dm.Line, 10);
        Dm.T(g, "События сеанса", 37, 253, 285, 34, 17, Dm.Ink, true);
        Dm.Rule(g, 37, 295, 516);
        int y = 300;
        object v;
        if (data.TryGetValue("events", out v) && v != null) {
            foreach (object o in (System.Collections.IEnumerable)v) {
                System.Collections.Generic.Dictionary<string, object> e = o as System.Collections.Generic.Dictionary<string, object>;
                if (e == null) continue;
                // Each event dictionary is read for kind, op and sid here, at for the time, and
                // size or rc depending on kind.
                string kind = (string)e["kind"], op = (string)e["op"], sid = (string)e["sid"];
                string tag = "СЕАНС"; string detail = ""; string text = op;
                System.Drawing.Color c = Dm.Muted;
                if (kind == "tx" || kind == "rx") {
                    tag = kind.ToUpperInvariant();
                    c = kind == "tx" ? System.Drawing.Color.FromArgb(35, 87, 174) : Dm.Green;
                    text = kind == "tx" ? "Отправка" : "Приём";
                    if (sid != "") text += "    ·    SID " + sid;
                    detail = e["size"] + " Б";
                } else if (kind == "warn" || kind == "error") {
                    bool warn = kind == "warn";
                    tag = warn ? "ОЖИД." : "СБОЙ";
                    c = warn ? Dm.Amber : Dm.Bad;
                    // An rc of 16 gets the empty-buffer label, and any other warning code gets the
                    // read-timeout label.
                    text = warn ? (Convert.ToInt32(e["rc"]) == 16 ? "Буфер пуст" : "Тайм-аут чтения") : op;
                    detail = "код " + e["rc"];
                } else {
                    // Known op names get readable labels. Any other op is shown as received.
                    switch (op) {
                        case "SessionStart": text = "Клиент подключён"; break;
                        case "SessionEnd": text = "Сеанс завершён"; break;
                        case "Open": text = "Адаптер открыт"; break;
                        case "Close": text = "Адаптер закрыт"; break;
                        case "Connect": text = "Канал J2534 открыт"; break;
                        case "Disconnect": text = "Канал J2534 закрыт"; break;
                        case "SetProgrammingVoltage": text = "Команда напряжения"; break;
                        case "ReadVersion": text = "Получена версия адаптера"; break;
                    }
                }
                Dm.T(g, (string)e["at"], 38, y, 80, 28, 14, Dm.Muted, false, false, true);
                Dm.T(g, tag, 131, y, 68, 28, 12, c, true);
                Dm.T(g, text, 201, y, 242, 28, 14, Dm.Ink);
                Dm.T(g, detail, 440, y, 112, 28, 14, c, true, true);
                y += 28;
                if (y > 450) break;
            }
        }
        // y unchanged means no row was drawn, either because there were no events or because none
        // was a dictionary.
        if (y == 300) {
            Dm.T(g, "Пока нет событий", 38, 336, 490, 30, 16, Dm.Ink, true);
            Dm.T(g, "Здесь появятся запросы, ответы и коды драйвера.", 38, 366, 495, 28, 14, Dm.Muted);
        }
    }

    private void PaintHome(object sender, System.Windows.Forms.PaintEventArgs e) {
        System.Drawing.Graphics g = e.Graphics;
        // age is whole seconds since the last status. Online but 5 s or more old is treated as
        // stale, so the heading switches to the not-updating text and the dot is not green.
        long age = pollAge.ElapsedMilliseconds / 1000; bool live = online && age < 5;
        Dm.Box(g, 20, 16, 904, 88, Dm.White, Dm.Line, 10);
        Dm.Dot(g, 47, 45, failed ? Dm.Bad : (live ? Dm.Green : (waiting ? Dm.Yellow : Dm.Muted)));
        Dm.T(g, online && !live ? "Статус не обновляется" : heading, 66, 26, 640, 36, 20, failed ? Dm.Bad : Dm.Ink, true);
        if (!waiting) Dm.T(g, online && !live ? "Проверяем соединение с локальным сервером…" : detail, 66, 58, 650, 28, 14, Dm.Muted);
        // A known voltage age is advanced by the local elapsed seconds so it keeps growing between
        // polls. A negative age stays -1.
        Dm.VoltPanel(g, 20, 118, 217, 114, L("mv"), L("mv_age_s") < 0 ? -1 : L("mv_age_s") + age, live, live && Flag("battery_paused"));
        // Delay prefers stream_ms and falls back to idle_ms, but it is shown only when the stream
        // is live.
        bool stream = live && Flag("stream"); double delay = N("stream_ms") > 0 ? N("stream_ms") : N("idle_ms");
        Metric(g, 249, "Задержка", stream && delay > 0 ? delay.ToString("0", Dm.Ru) + " мс" : "—", !live ? "Нет соединения" : (!stream ? "Режим HTTPS" : (N("stream_ms") > 0 ? "Средняя по каналу" : (delay > 0 ? "Пинг в простое" : "Ожидание замера"))));
        Spark(g);
        Metric(g, 478, "Скорость приёма", live ? Dm.SizeText(N("rx_bps")) + "/с" : "—", live ? "За 5 с  ·  всего " + Dm.SizeText(N("rx_bytes")) : "За последние 5 с");
        Metric(g, 707, "Время сеанса", Dm.Time(L("session_s")), live ? (Flag("stream") ? "WebSocket" : "HTTPS") + (Flag("compact") ? "  ·  компактный" : "") : (Flag("closed") ? "Завершён" : "С момента подключения"));
        PaintEvents(g);
        Dm.Box(g, 586, 246, 338, 230, Dm.White, Dm.Line, 10);
        Dm.T(g, "Обмен J2534", 603, 253, 290, 34, 17, Dm.Ink, true);
        Dm.Rule(g, 604, 295, 302);
        string[] names = { "Вызовы J2534", "Отправлено  /  принято", "Чтения из буфера", "Доп. приём", "Пусто или тайм-аут", "Ошибки драйвера" };
        string[] values = { Num("calls"), Num("tx") + "  /  " + Num("rx"), Num("hits"), Num("late_frames"), Num("empty"), Num("errors") };
        // A non-zero error count is drawn in red and a non-zero empty count in amber.
        for (int i = 0; i < 6; i++) { int y = 300 + i * 28; Dm.T(g, names[i], 603, y, 182, 28, 14, Dm.Muted); Dm.T(g, values[i], 776, y, 130, 28, 14, i==5 && L("errors") > 0 ? Dm.Bad : (i==4 && L("empty") > 0 ? Dm.Amber : Dm.Ink), true, true); }
        Dm.Box(g, 20, 490, 904, 78, Dm.White, Dm.Line, 10);
        // A line count from the client wins. Otherwise the footer follows the client-log button's
        // enabled state.
        Dm.T(g, L("laptop_lines") > 0 ? "От клиента · " + Num("laptop_lines") + " строк" : (laptopLog.Enabled ? "Доступен прошлый журнал" : "Нет записей от клиента"), 38, 525, 277, 28, 13, Dm.Muted);
    }
}
