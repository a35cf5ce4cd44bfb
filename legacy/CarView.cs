/*
 * Lets the user pick an installed J2534 adapter, enter a session code and run a separate agent
 * process, either to check the adapter or to hold a remote diagnostic session. StartAgent builds
 * the agent's environment from the checkboxes and launches it with redirected streams. ReadAgent
 * reads its output on a background thread and posts each line through OnUi: STATS: lines feed the
 * counters, TRACE: lines the log note, and other lines the status card. While the agent field is
 * non-null, the adapter list and options stay frozen, and each posted callback checks that it
 * still belongs to that process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal sealed class CarView : Surface {
    private readonly Form host;
    private readonly ComboBox adapters = new ComboBox { AccessibleName = "Адаптер J2534", DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox inputCode = new TextBox { AccessibleName = "Код сеанса", MaxLength = 32, CharacterCasing = CharacterCasing.Upper, Font = Dm.F(16, false, true), BorderStyle = BorderStyle.None };
    private readonly ActionButton connect = new ActionButton("Подключиться", true), check = new ActionButton("Проверить адаптер", false), refresh = new ActionButton("Обновить", false), paste = new ActionButton("Вставить", false);
    /// <summary>
    /// These labels only hold text that OnPaint draws; they are never placed on the surface.
    /// </summary>
    private readonly Label statusTitle = new Label(), carStatus = new Label(), logState = new Label();
    private readonly CheckBox shareLog = new CheckBox { Text = "Передавать журнал оператору", Checked = true, BackColor = Dm.White };
    private readonly CheckBox vciProfile = new CheckBox { Text = "Профиль NALTEC", BackColor = Dm.White, Checked = false, AccessibleDescription = "Разрешить чтение серийного номера и модели по спецификации NALTEC." };
    private readonly CheckBox httpsOnly = new CheckBox { Text = "Совместимый режим HTTPS", BackColor = Dm.White };
    private readonly CheckBox programming = new CheckBox { Text = "Разрешить управление программирующим напряжением", AccessibleName = "Управление программирующим напряжением в этом сеансе", BackColor = Dm.White, Checked = false };
    /// <summary>
    /// The agent field is the session state: non-null from just before launch until ReadAgent's
    /// final callback clears it, and Busy reports exactly that.
    /// </summary>
    private Process agent; private bool closing, inspecting, stopping, closeAfterExit, online, isError, paused;
    private long tx, rx, mv = -1, age = -1, rc, errors; private string operation = "";
    private readonly Stopwatch ageClock = new Stopwatch(), uptime = new Stopwatch();
    private readonly Timer tick = new Timer { Interval = 1000 };
    internal bool Busy { get { return agent != null; } }

    public CarView(Form owner, int w) {
        host = owner; Size = new Size(w, 586);
        Dm.Put(this, adapters, 40, 58, w - 215, 28);
        Dm.Put(this, refresh, w - 162, 53, 122, 36);
        FlowLayoutPanel links = new FlowLayoutPanel { BackColor = Dm.White, WrapContents = false, Margin = Padding.Empty };
        Dm.Put(this, links, 37, 97, w - 272, 24);
        // Unchecking never asks; checking it asks for consent, and anything but Yes reverts the
        // box, with No as the default button.
        Dm.Put(this, vciProfile, w - 228, 95, 190, 26); vciProfile.Enabled = false; vciProfile.Click += delegate {
            if (vciProfile.Checked && MessageBox.Show(this, "Включайте профиль только для совместимого драйвера NALTEC. Оператор сможет запросить серийный номер и модель адаптера. Разрешить на один сеанс?", "Профиль NALTEC", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) vciProfile.Checked = false;
        };
        DriverLink(links, "Драйвер Scanmatik", "https://scanmatik.ru/support/downloads/");
        DriverLink(links, "Драйверы Mongoose", "https://opusivs.com/support/product-downloads/");
        Dm.Put(this, httpsOnly, w - 291, 141, 251, 26);
        Dm.Put(this, inputCode, 49, 184, w - 234, 24);
        Dm.Put(this, paste, w - 162, 175, 122, 36);
        Dm.Put(this, connect, 39, 226, 216, 42);
        Dm.Put(this, check, 265, 226, 209, 42);
        Dm.Put(this, shareLog, 40, 488, 270, 25);
        Dm.Put(this, programming, 314, 487, w - 356, 26);
        programming.Font = Dm.F(13f, false, false);
        // Runs on every change, including ResetControls unchecking it, so the early return keeps
        // the consent dialog to the checking direction only.
        programming.CheckedChanged += delegate {
            if (!programming.Checked) return;
            DialogResult choice = MessageBox.Show(this, "Оператор сможет подать до 20 В на контакты диагностического разъёма или замкнуть контакт 15 на массу. Ошибочная команда может повредить блок. Разрешить управление на один сеанс?", "Программирующее напряжение", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            if (choice != DialogResult.Yes) programming.Checked = false;
        };
        LinkLabel log = new LinkLabel { Text = "Папка журнала", LinkColor = Dm.Muted, BackColor = Dm.White, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        Dm.Put(this, log, w - 198, 514, 158, 26);
        logState.Text = "В журнале нет VIN, кода сеанса и содержимого прошивки.";
        // The log note is drawn in OnPaint, so any text change needs a repaint.
        logState.TextChanged += delegate { Invalidate(); };
        // Once a second, while a session is online, repaints only the status band from y 300 to
        // 471, so the uptime and the age of the last statistics keep moving.
        tick.Tick += delegate { if (online) Invalidate(new Rectangle(0, 300, w, 171)); };
        tick.Start();
        // The three text-holder labels are not children of the surface, so they are disposed here
        // with the timer.
        Disposed += delegate { tick.Dispose(); statusTitle.Dispose(); carStatus.Dispose(); logState.Dispose(); };
        log.LinkClicked += delegate { try { Directory.CreateDirectory(LaptopTrace.Folder); Process.Start(new ProcessStartInfo(LaptopTrace.Folder) { UseShellExecute = true }); } catch { MessageBox.Show(this, "Не удалось открыть папку журнала."); } };
        shareLog.CheckedChanged += delegate { logState.Text = shareLog.Checked ? "Время, коды команд, ошибки и напряжение. Без VIN и прошивки." : "Журнал останется только на этом ПК."; };
        // A new selection always drops the vendor profile consent, so it has to be granted again
        // for the new adapter.
        adapters.SelectedIndexChanged += delegate { vciProfile.Checked = false; DescribeDriver(); };
        adapters.DropDown += delegate {
            int width = adapters.Width;
            // Widens the list to the longest item plus 44 px of padding, capped at the screen's
            // working width minus 30: a 400 px item on a 1366 px screen gives 444.
            foreach (object item in adapters.Items) width = Math.Max(width, TextRenderer.MeasureText(item.ToString(), adapters.Font).Width + 44);
            adapters.DropDownWidth = Math.Min(width, Screen.FromControl(adapters).WorkingArea.Width - 30);
        };
        refresh.Click += delegate { RefreshAdapters(); };
        paste.Click += delegate {
            try {
                string value = Clipboard.GetText().Trim();
                // Rejects empty, over-long or multi-line clipboard text by throwing, so the catch
                // below shows the reason in the status card.
                if (value.Length == 0 || value.Length > inputCode.MaxLength || value.Contains("\n") || value.Contains("\r")) throw new InvalidOperationException("Скопируйте только код сеанса и попробуйте снова.");
                inputCode.Text = value; inputCode.SelectAll(); inputCode.Focus(); DescribeDriver();
            } catch (Exception ex) { Status("Не удалось вставить код", ex.Message, true); }
        };
        check.Click += delegate { StartAgent(true); };
        // The same button starts a session when idle and asks to stop it while an agent runs.
        connect.Click += delegate { if (agent == null) StartAgent(false); else StopWorker(false); };
        owner.FormClosing += delegate(object sender, FormClosingEventArgs e) {
            // Another handler has already cancelled the close, so nothing is stopped.
            if (e.Cancel) return;
            // With no agent running, the flag makes OnUi drop any callbacks that arrive while the
            // form goes away.
            if (agent == null) { closing = true; return; }
            // System shutdown and other non-user closes are not delayed: the agent is asked to
            // stop without confirmation and the close proceeds.
            if (e.CloseReason != CloseReason.UserClosing) { closing = true; EndAgent(); return; }
            // A user close is cancelled and turned into a confirmed stop; closeAfterExit then
            // closes the host once the agent has exited.
            e.Cancel = true; StopWorker(true);
        };
        RefreshAdapters();
    }

    /// <summary>
    /// Resets all counters to "no data" (-1 for the two age and voltage fields) before each new
    /// launch, so the last session's values are not shown.
    /// </summary>
    internal void ClearStats() { paused = false; mv = age = -1; tx = rx = rc = errors = 0; operation = ""; online = false; uptime.Reset(); ageClock.Reset(); Invalidate(); }
    internal void Stats(string line) {
        // Substring(6) drops the "STATS:" prefix. Expects 7 or 8 pipe-separated fields: five
        // numbers, operation text, error count, and an optional paused flag.
        string[] p = line.Substring(6).Split('|');
        long a, b, c, q, e, err;
        // Any field count or number that fails to parse drops the whole line, so the previous
        // values stay on screen.
        if ((p.Length != 7 && p.Length != 8) || !long.TryParse(p[0], out a) || !long.TryParse(p[1], out b) || !long.TryParse(p[2], out c) || !long.TryParse(p[3], out q) || !long.TryParse(p[4], out e) || !long.TryParse(p[6], out err)) return;
        // For "STATS:5|7|100|2|0|op|1|1": tx 5, rx 7, mv 100, age 2, rc 0, operation "op", errors
        // 1, paused true. ageClock restarts so OnPaint can add the seconds since this line to age.
        paused = p.Length == 8 && p[7] == "1"; tx = a; rx = b; mv = c; age = q; rc = e; operation = p[5]; errors = err; ageClock.Restart(); Invalidate(new Rectangle(0, 300, Width, 171));
    }
    /// <summary>
    /// Connect is made the form's default button only while idle and enabled.
    /// </summary>
    internal void ModeVisible() { host.AcceptButton = agent == null && connect.Enabled ? connect : null; }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics g = e.Graphics; int w = Width;
        Dm.Box(g, 20, 16, w - 40, 268, Dm.White, Dm.Line, 10);
        Dm.T(g, "1    Адаптер J2534", 38, 23, w - 95, 29, 17, Dm.Ink, true, false, false);
        Dm.Rule(g, 40, 130, w - 80);
        // Once online, the code entry box is hidden and a confirmation line replaces its frame.
        Dm.T(g, online ? "2    Сеанс активен" : "2    Код сеанса   ·   12 символов", 38, 138, w - 342, 30, 17, Dm.Ink, true, false, false);
        if (!online) Dm.Box(g, 40, 175, w - 215, 35, Dm.White, Dm.Line, 6);
        else Dm.T(g, "Код принят. Управление диагностикой у оператора.", 38, 175, w - 85, 35, 15, Dm.Green, true, false, false);
        Dm.Box(g, 20, 298, w - 40, 165, Dm.White, Dm.Line, 10);
        // The status dot is red on error, green when online, otherwise muted.
        Color state = isError ? Dm.Bad : online ? Dm.Green : Dm.Muted; Dm.Dot(g, 48, 324, state);
        Dm.T(g, statusTitle.Text, 66, 309, w - 241, 30, 17, isError ? Dm.Bad : Dm.Ink, true, false, false);
        Dm.T(g, online ? Dm.Time(uptime.ElapsedMilliseconds / 1000) : "", w - 185, 308, 145, 30, 16, Dm.Muted, true, true, true);
        using (Font smallFont = Dm.F(14f, false, false)) using (SolidBrush brush = new SolidBrush(Dm.Muted)) g.DrawString(carStatus.Text, smallFont, brush, new RectangleF(38, 341, w - 74, 42));

        // fresh is the age reported by the agent plus whole seconds since that report, or -1 if
        // none came: age 2 and 3.4 s later gives 5.
        Dm.Rule(g, 40, 386, w - 80); long fresh = age < 0 ? -1 : age + ageClock.ElapsedMilliseconds / 1000;
        string[] titles = { "Напряжение АКБ", "Отправлено TX", "Принято RX", "Ошибки драйвера" };
        // Every value shows a dash unless a session is online, so numbers from a check run are
        // never displayed.
        string[] values = { online ? Dm.Volts(mv) : "—", online ? tx.ToString("N0") : "—", online ? rx.ToString("N0") : "—", online ? errors.ToString() : "—" };
        for (int i = 0; i < 4; i++) {
            // Splits the inner width into four columns: at w 700, column 1 starts at 39 + 624/4 =
            // 195 and is 155 px wide.
            int x = 39 + i * (w - 76) / 4;
            Dm.T(g, titles[i], x, 390, (w - 78) / 4, 22, 13, Dm.Muted, false, false, false);
            // The error count turns red when above zero, and the first value turns amber once
            // fresh reaches 5 seconds.
            Dm.T(g, values[i], x - 1, 409, (w - 78) / 4, 28, 20, i == 3 && errors > 0 && online ? Dm.Bad : i == 0 && fresh >= 5 ? Dm.Amber : Dm.Ink, true, false, false);
        }
        // The operation and its code are appended only when an operation is named and it is not
        // "АКБ".
        string battery = online ? Dm.BatteryHint(mv, fresh, paused) + (operation.Length == 0 || operation == "АКБ" ? "" : "     /     " + operation + "   ·   код " + rc) : "";
        Dm.T(g, battery, 39, 436, w - 80, 21, 12f, online && (paused || fresh >= 5) ? Dm.Amber : Dm.Muted, false, false, false);
        Dm.Box(g, 20, 477, w - 40, 72, Dm.White, Dm.Line, 10); Dm.T(g, logState.Text, 38, 509, w - 245, 32, 13, Dm.Muted, false, false, false); Dm.T(g, "Во время диагностики оставьте окно открытым и адаптер подключённым.", 20, 550, w - 40, 35, 13, Dm.Muted, false, false, false);
    }
    private void DriverLink(FlowLayoutPanel parent, string text, string url) {
        LinkLabel link = new LinkLabel {
            Text = text, AutoSize = true, LinkColor = Dm.Muted, ActiveLinkColor = Dm.Ink,
            VisitedLinkColor = Dm.Muted, Margin = new Padding(3, 0, 19, 0)
        };
        link.LinkClicked += delegate {
            // Opens the URL through the shell; if that fails, the URL is shown in a message
            // instead.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "Откройте сайт в браузере.\r\n" + url, "Драйвер адаптера"); }
        };
        parent.Controls.Add(link);
    }
    /// <summary>
    /// Sets the text holders and the error flag together; painting picks them up on the next pass.
    /// </summary>
    private void Status(string title, string detail, bool error = false) { isError = error; Invalidate(); statusTitle.Text = title; carStatus.Text = detail; }
    private void RefreshAdapters() {
        // The list is not rebuilt while an agent holds an adapter.
        if (agent != null) return;
        Adapter previous = adapters.SelectedItem as Adapter;
        List<Adapter> found = Adapter.Find();
        adapters.Items.Clear(); foreach (Adapter item in found) adapters.Items.Add(item);
        // The earlier choice is kept only if an adapter with the same Key and registry view is
        // still found.
        Adapter selected = previous == null ? null : found.Find(delegate(Adapter item) { return item.Key == previous.Key && item.View == previous.View; });
        // A single found adapter is selected automatically when nothing earlier matches.
        if (selected == null && found.Count == 1) selected = found[0];
        adapters.SelectedItem = selected; DescribeDriver();
    }


    private void DescribeDriver() {
        // Returns while an agent runs, so a selection or paste cannot overwrite the session's
        // status text.
        if (agent != null) return;
        Adapter driver = adapters.SelectedItem as Adapter;
        // Check, connect and the vendor profile are usable only with an adapter selected.
        vciProfile.Enabled = check.Enabled = connect.Enabled = driver != null;
        if (Visible) host.AcceptButton = connect.Enabled ? connect : null;
        isError = false; Invalidate();
        // With no selection, the title tells apart no drivers found from drivers found but none
        // chosen.
        statusTitle.Text = driver == null ? (adapters.Items.Count == 0 ? "Установите драйвер" : "Выберите адаптер") : "Адаптер выбран";
        if (driver == null) {
            carStatus.Text = adapters.Items.Count == 0
                ? "Драйвер J2534 04.04 не найден. Установите драйвер адаптера и нажмите «Обновить»."
                : "Выберите подключённый адаптер. Список показывает установленные драйверы. Для Scanmatik 2 и 2 PRO по USB выберите SM2 USB.";
        } else if (driver.Family == "SM2") {
            carStatus.Text = "У Scanmatik 2 и 2 PRO общий драйвер SM2. Кнопка проверки читает версию адаптера без запросов к ЭБУ.";
        } else if (driver.Family == "Mongoose") {
            carStatus.Text = "Сверьте модель и марку Mongoose с установленным драйвером. Проверка читает версию адаптера без запросов к ЭБУ.";
        } else carStatus.Text = "Подключите адаптер. Проверить его версию можно без кода сеанса и без запросов к ЭБУ.";
    }
    private void StartAgent(bool checking = false) {
        // Ignores the call with no adapter or with an agent already running.
        Adapter driver = adapters.SelectedItem as Adapter; if (driver == null || agent != null) return;
        try {
            // Only a real session needs the code; if Normalize throws, the catch below reports its
            // message and nothing is launched.
            if (!checking) ShortCode.Normalize(inputCode.Text);
            // The agent build is picked to match the registry view the adapter was found in.
            string name = driver.View == Microsoft.Win32.RegistryView.Registry64 ? "Agent64.exe" : "Agent32.exe";
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), checking ? "--check-adapter" : "--agent") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // A check run always gets 0 for the vendor profile, voltage control and log sharing,
            // whatever the boxes show.
            info.EnvironmentVariables["DIAGMOST_NALTEC"] = !checking && vciProfile.Checked ? "1" : "0";
            info.EnvironmentVariables["DIAGMOST_UI_STATS"] = "1";
            info.EnvironmentVariables["DIAGMOST_SESSION_VOLTAGE"] = !checking && programming.Checked ? "1" : "0";
            info.EnvironmentVariables["J2534_ADAPTER_KEY"] = driver.Key;
            info.EnvironmentVariables["DIAGMOST_NO_STREAM"] = httpsOnly.Checked ? "1" : "0";
            info.EnvironmentVariables["DIAGMOST_SHARE_TRACE"] = !checking && shareLog.Checked ? "1" : "0";
            // The session code goes to the agent only through its environment, never on the
            // command line.
            if (!checking) info.EnvironmentVariables["J2534_PAIR_CODE"] = inputCode.Text.Trim();
            // agent is set before Start, so Busy turns true and RefreshAdapters and DescribeDriver
            // stay idle during launch.
            Process p = new Process { StartInfo = info }; ClearStats(); agent = p; inspecting = checking; stopping = closeAfterExit = false;
            vciProfile.Enabled = programming.Enabled = httpsOnly.Enabled = shareLog.Enabled = check.Enabled = refresh.Enabled = paste.Enabled = adapters.Enabled = inputCode.Enabled = false;
            if (!checking) { logState.Text = shareLog.Checked ? "Журнал будет передан после подключения." : "Журнал только на этом ПК."; }
            // During a check the connect button is disabled, so only the agent's own exit ends it.
            connect.Enabled = !checking; host.AcceptButton = null; connect.Text = checking ? "Подключиться" : "Отключиться";
            Status(checking ? "Проверяю адаптер…" : "Подключаюсь к оператору…", driver.ToString());
            // A launch failure throws into the catch, which disposes the process and restores the
            // controls.
            if (!p.Start()) throw new IOException("Не удалось запустить драйвер.");
            // Background thread, so a blocked read cannot keep the application alive after the
            // form closes.
            new System.Threading.Thread(delegate() { ReadAgent(p); }) { IsBackground = true }.Start();
        } catch (Exception ex) { if (agent != null) { agent.Dispose(); agent = null; } ResetControls(); Status("Не удалось начать работу", ex.Message, true); }
    }
    private void ResetControls() {
        // Both consents are cleared after every run, so each session must grant them again.
        vciProfile.Checked = false; programming.Checked = false; programming.Enabled = httpsOnly.Enabled = shareLog.Enabled = refresh.Enabled = paste.Enabled = adapters.Enabled = inputCode.Enabled = true;
        logState.Text = shareLog.Checked ? "Время, коды команд, ошибки и напряжение. Без VIN и прошивки." : "Журнал только на этом ПК.";
        connect.Text = "Подключиться"; inputCode.Visible = paste.Visible = true; connect.Accent = true; connect.Danger = false; connect.Invalidate(); DescribeDriver();
    }
    private void ReadAgent(Process p) {
        // rc stays -1 when reading fails, which makes the final status an error.
        int rc = -1; string last = "";
        try {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null) {
                // Copied into a local declared per iteration, so each posted delegate keeps its
                // own line rather than the shared line variable.
                string message = line;
                // Each callback first checks that p is still the current agent and no stop is
                // under way, so a stale process cannot touch the screen.
                if (message.StartsWith("STATS:")) { OnUi(delegate { if (object.ReferenceEquals(agent, p) && !stopping) Stats(message); }); continue; }
                if (message.StartsWith("TRACE:")) { OnUi(delegate { if (object.ReferenceEquals(agent, p) && !stopping) logState.Text = message.Substring(6); }); continue; }
                // Every ordinary line, including one from a check run, is kept as the candidate
                // text for the final status.
                last = message;
                // During a check, ordinary lines do not update the status; only the final result
                // is shown.
                OnUi(delegate { if (!object.ReferenceEquals(agent, p) || stopping || inspecting) return;
                    if (message.StartsWith("Подключено")) {
                        // On a line starting "Подключено" the session goes online: the code is
                        // cleared and hidden, the button turns to its danger style, and the rest
                        // of the line after "Подключено." becomes the detail.
                        inputCode.Clear(); online = true; uptime.Restart(); inputCode.Visible = paste.Visible = false; connect.Accent = false; connect.Danger = true; connect.Invalidate(); Status("Оператор подключён", message.Substring("Подключено.".Length).Trim(), false);
                    } else Status("Связь с оператором", message);
                });
            }
            // End of output is followed by waiting for exit, so the exit code is known.
            p.WaitForExit(); rc = p.ExitCode;
        } catch (Exception ex) { last = ex.Message; }
        OnUi(delegate {
            // A callback for a process that has already been replaced is ignored.
            if (!object.ReferenceEquals(agent, p)) return;
            agent = null; online = false; Invalidate(); p.Dispose(); ResetControls();
            // A close that waited for the agent finishes here, after the adapter has been
            // released.
            if (closeAfterExit) { host.Close(); return; }
            if (stopping) { Status("Сеанс завершён", "Для повторного подключения запросите новый код.", false); return; }
            // An empty or routine last line is replaced with advice to check the adapter and
            // request a new code.
            if (last.Length == 0 || last.StartsWith("Отправлено кадров") || last.StartsWith("Подключено"))
                last = "Проверьте подключение адаптера и запросите новый код сеанса.";
            // A non-zero exit code, or -1 after a read failure, marks the result as an error.
            Status(inspecting ? (rc == 0 ? "Проверка завершена" : "Проверка не пройдена") : "Сеанс завершён", last, rc != 0);
        });
    }
    private void EndAgent() {
        // A second request while a stop is already in progress does nothing.
        if (stopping || agent == null) return;
        online = false; Invalidate(); stopping = true; connect.Enabled = false; Status("Завершаю работу…", "Дождитесь освобождения адаптера.");
        // The stop request is the closing of the agent's input; the process is not killed, and
        // cleanup waits for its exit in ReadAgent. Errors from an already closed stream are
        // ignored.
        try { agent.StandardInput.Close(); }
        catch (InvalidOperationException) { } catch (IOException) { }
    }
    private void StopWorker(bool close) {
        // Confirmation is skipped when already stopping or when only checking the adapter.
        if (!stopping && !inspecting && MessageBox.Show(this, "Отключение прервёт связь с автомобилем. Операция у оператора завершена?", "Завершить сеанс?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The agent may have exited while the dialog was open; a pending close is then posted
        // rather than run inside this handler.
        if (agent == null) { if (close) BeginInvoke((Action)host.Close); return; }
        // |= keeps an earlier close request even if a later call passes false.
        closeAfterExit |= close; EndAgent();
    }
    /// <summary>
    /// Drops actions once the form is closing or has no handle; BeginInvoke can still throw if the
    /// handle goes away in between, and that is ignored.
    /// </summary>
    private void OnUi(Action action) { if (closing || !IsHandleCreated) return; try { BeginInvoke(action); } catch (InvalidOperationException) { } }
}
