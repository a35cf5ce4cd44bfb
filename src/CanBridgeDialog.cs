/*
 * Runs a CAN bridge test in a WinForms window, either against a built-in bench simulation or, when
 * the window is built with an operator provider, through a local 32-bit J2534 adapter. Toggle
 * starts a run on a worker task. The worker passes CanEvent items to Report, which puts them in a
 * concurrent queue; the UI thread empties that queue in Flush, both on an 80 ms timer and when the
 * run ends, and updates the counters, a bounded history and a bounded list view. The stop field
 * doubles as the "run in progress" flag: while it is set, settings stay locked, ResetResults does
 * nothing and closing the window waits for the run to finish. Draw paints the labels, statistics
 * and status from these shared fields, and Export writes the kept history to a semicolon-separated
 * CSV.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class CanBridgeDialog : Form {
    readonly Surface view = new Surface();
    readonly ComboBox mode = Pick(), protocol = Pick(), bits = Pick(), profile = Pick();
    readonly TextBox req = IdBox(), res = IdBox();
    /// <summary>
    /// The start button is the only control that both starts and stops a run: Toggle checks stop to
    /// decide which, and the button's text and colours are switched at run start and restored in
    /// Toggle's finally block.
    /// </summary>
    readonly ActionButton start = new ActionButton(
        Lang.T("Запустить тест", "Run test"),
        true),
      save = new ActionButton(Lang.T("Сохранить CSV", "Save CSV"), false);
    readonly CheckBox pace = new CheckBox {
        Text = Lang.T("В реальном времени", "Real time"),
        Checked = true,
        BackColor = Dm.White,
        Font = Dm.F(14F)
    };
    readonly ListView feed = new ListView {
        View = View.Details,
        FullRowSelect = true,
        GridLines = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        BorderStyle = BorderStyle.None,
        Font = Dm.F(14F, false, true),
        HideSelection = true
    };
    /// <summary>
    /// Ticks on the UI thread, so Flush and every read of the counters below happen on one thread
    /// while the worker only touches the concurrent queue.
    /// </summary>
    readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 80 };
    /// <summary>
    /// Keeps up to 2000 events for CSV export, dropping the oldest first; the list view keeps only
    /// the last 250, so an export can hold rows no longer on screen.
    /// </summary>
    readonly Queue<CanEvent> history = new Queue<CanEvent>();
    /// <summary>
    /// Filled from the worker thread by Report and emptied only by Flush on the UI thread; Report
    /// refuses new events once 2048 are waiting.
    /// </summary>
    readonly ConcurrentQueue<CanEvent> queue = new ConcurrentQueue<CanEvent>();
    readonly string[] statNames = new String[] {
        Lang.T("К клиенту", "To client"),
        Lang.T("К планшету", "To tablet"),
        Lang.T("Передано", "Transferred"),
        Lang.T("Время", "Elapsed time")
    };
    /// <summary>
    /// Left x of each statistic box drawn in Draw, in the same order as statNames.
    /// </summary>
    readonly int[] statXs = { 31, 246, 461, 676 };
    /// <summary>
    /// Running totals for the current run, rebuilt from queued events in Flush and cleared by
    /// ResetResults or at the start of Toggle; status and state drive the coloured line under the
    /// statistics.
    /// </summary>
    int sent, received; long bytes, elapsed; string status = Lang.T("Готов к проверке", "Ready to test"); Color state = Dm.Muted;
    /// <summary>
    /// Non-null exactly while a run is active; Toggle sets it and clears it in its finally block.
    /// </summary>
    CancellationTokenSource stop;
    /// <summary>
    /// Set when the user closes the window mid-run, so that Toggle's finally block closes the form
    /// once the worker has stopped.
    /// </summary>
    bool exitAfter;
    /// <summary>
    /// Measures elapsed time in real mode, where there is no model clock; the timer copies it into
    /// elapsed while a run is active.
    /// </summary>
    readonly Stopwatch wall = new Stopwatch();
    readonly Func<Operator> connected;
    CanOperatorSession active;
    Operator owner;
    /// <summary>
    /// Chains to the parameterless constructor, which has already called Configure with only the
    /// simulator entry, and then adds a second mode entry; choosing that entry makes Real true.
    /// </summary>
    internal CanBridgeDialog(Func<Operator> session)
        : this() {
        connected = session;
        mode.Items.Add(Lang.T("Физический стенд", "Physical test bench")); mode.Enabled = true;
    }
    static ComboBox Pick() {
        return new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Standard,
            Font = Dm.F(14F),
            IntegralHeight = true
        };
    }
    /// <summary>
    /// Eight upper-case characters are enough for the 29-bit defaults such as 18DA10F1.
    /// </summary>
    static TextBox IdBox() {
        return new TextBox {
            MaxLength = 8,
            CharacterCasing = CharacterCasing.Upper,
            Font = Dm.F(15F, false, true)
        };
    }
    /// <summary>
    /// Index 1 exists only when the window was built with an operator provider, so the
    /// parameterless form always stays in simulation.
    /// </summary>
    bool Real {
        get { return mode.SelectedIndex == 1; }
    }
    internal CanBridgeDialog() {
        AutoScaleMode = AutoScaleMode.None;
        Font = Dm.F(14F);
        BackColor = Dm.Bg;
        Text = Lang.T("DiagMost  ·  CAN Bridge  ·  0.8.13  /  Тестовая сборка",
            "DiagMost  ·  CAN Bridge  ·  0.8.13  /  Test build");
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; AutoScroll = true;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Clamps the client size to the working area of the screen under the cursor, and
        // AutoScroll lets the fixed 904×638 surface scroll when it is clipped.
        ClientSize = new Size(Math.Min(904, area.Width - 24), Math.Min(638, area.Height - 50));
        Dm.Put(this, view, 0, 0, 904, 638);
        mode.Items.Add(Lang.T("Симулятор стенда", "Bench simulator")); mode.SelectedIndex = 0; mode.Enabled = false;
        protocol.Items.AddRange(new object[] { "ISO-TP", "RAW CAN" }); protocol.SelectedIndex = 0;
        bits.Items.AddRange(new object[] { Lang.T("11 бит", "11-bit"), Lang.T("29 бит", "29-bit") }); bits.SelectedIndex = 0;
        req.Text = "7E0"; res.Text = "7E8";
        Dm.Put(view, mode, 36, 113, 196, 30); Dm.Put(view, protocol, 245, 113, 124, 30);
        Dm.Put(view, bits, 382, 113, 94, 30); Dm.Put(view, req, 490, 113, 93, 29); Dm.Put(view, res, 597, 113, 93, 29);
        Dm.Put(view, start, 707, 100, 161, 42); Dm.Put(view, profile, 36, 170, 445, 29);
        Dm.Put(view, pace, 494, 169, 205, 27);
        Dm.Put(view, save, 709, 343, 159, 31);
        feed.Columns.Add(Lang.T("Время, мс", "Time, ms"), 106);
        feed.Columns.Add(Lang.T("Направление", "Direction"), 145);
        feed.Columns.Add("CAN ID", 106); feed.Columns.Add(Lang.T("Байт", "Bytes"), 63);
        feed.Columns.Add(Lang.T("Данные / событие", "Data / event"), 383);
        Dm.Put(view, feed, 35, 385, 834, 220);
        // Swaps the default request and response IDs for the chosen width; the text changes then
        // fire ResetResults through the handlers below.
        bits.SelectedIndexChanged += delegate {
            req.Text = bits.SelectedIndex == 0 ? "7E0" : "18DA10F1";
            res.Text = bits.SelectedIndex == 0 ? "7E8" : "18DAF110";
        };
        mode.SelectedIndexChanged += delegate { Configure(); };
        // The adapter list does not depend on the protocol, so in real mode a protocol change
        // keeps the current adapter selection.
        protocol.SelectedIndexChanged += delegate { if (!Real) Configure(); };
        profile.SelectedIndexChanged += delegate { ResetResults(); };
        req.TextChanged += delegate { ResetResults(); }; res.TextChanged += delegate { ResetResults(); };
        start.Click += async delegate { await Toggle(); }; save.Enabled = false;
        save.Click += delegate { Export(); }; view.Paint += Draw;
        // While a run is active the close is cancelled and only cancellation is requested; Toggle
        // closes the form later because exitAfter is set.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (stop != null) { e.Cancel = true; exitAfter = true; Stop(); } };
        Disposed += delegate { tick.Dispose(); };
        tick.Tick += delegate {
            // Marks the J2534 session offline as soon as the provider returns a different operator
            // than the one captured when the bridge was opened.
            if (active != null && !object.ReferenceEquals(connected(), owner)) {
                active.Online = false;
            }
            if (stop != null && Real) {
                elapsed = wall.ElapsedMilliseconds;
            }
            Flush();
        };
        tick.Start(); Configure();
    }
    /// <summary>
    /// Does nothing during a run, so text or selection changes made by code while running cannot
    /// wipe the live counters and history.
    /// </summary>
    void ResetResults() {
        if (stop != null) return;
        sent = received = 0; bytes = elapsed = 0; history.Clear(); feed.Items.Clear(); save.Enabled = false;
        state = Dm.Muted;
        status = Real ? Lang.T("Мост выключен", "Bridge off") : Lang.T("Готов к проверке", "Ready to test");
        view.Invalidate();
    }
    /// <summary>
    /// Rebuilds the profile list for the current mode. ResetResults runs first, so an adapter-list
    /// error status set below is not overwritten afterwards.
    /// </summary>
    void Configure() {
        ResetResults();
        int previous = profile.SelectedIndex;
        profile.Items.Clear();
        if (!Real) {
            String[] options = CanBench.Profiles;
            for (int i = 0; i < options.Length; i++) {
                // Profile 6 is listed only for ISO-TP (protocol index 0); with RAW CAN it is left
                // out and any later entries move down by one.
                if (i != 6 || protocol.SelectedIndex == 0) profile.Items.Add(options[i]);
            }
            // Keeps the previous selection if it is still in range, otherwise falls back to index
            // 1.
            profile.SelectedIndex = previous >= 0 && previous < profile.Items.Count ? previous : 1;
        } else {
            try {
                foreach (Adapter adapter in Adapter.Find()) {
                    // Only adapters found in the 32-bit registry view are offered, matching the
                    // "x86" label drawn above the list.
                    if (adapter.View == RegistryView.Registry32) {
                        profile.Items.Add(adapter);
                    }
                }
            } catch (Exception) {
                status = Lang.T("Ошибка чтения списка адаптеров",
                    "Could not read the adapter list");
                state = Dm.Bad;
            }
            if (profile.Items.Count > 0) profile.SelectedIndex = 0;
        }
        pace.Visible = !Real;
        start.Text = Real
            ? Lang.T("Открыть мост", "Open bridge")
            : Lang.T("Запустить тест", "Run test");
        // In real mode the button stays disabled until at least one adapter is listed.
        start.Enabled = !Real || profile.Items.Count > 0;
        view.Invalidate();
    }
    void Draw(object sender, PaintEventArgs e) {
        Graphics g = e.Graphics;
        using (var head = new SolidBrush(Dm.Dark))
            g.FillRectangle(head, 0, 0, 904, 62);
        Dm.T(g, "DiagMost", 23, 10, 120, 40, 22F, Dm.White, true);
        Dm.T(g, "CAN Bridge", 150, 11, 166, 40, 21F, Dm.Yellow, true);
        Dm.T(g, Lang.T("Classical CAN    /    500 кбит/с",
            "Classical CAN    /    500 kbit/s"),
            480, 10, 398, 41, 15F, Dm.Pale, false, true);
        Dm.Box(g, 16, 76, 872, 155, Dm.White, Dm.Line, 10);
        string[] names = {
            Lang.T("Режим", "Mode"),
            Lang.T("Протокол", "Protocol"),
            "CAN ID",
            Lang.T("Запрос", "Request"),
            Lang.T("Ответ", "Response")
        };
        int[] xs = { 35, 244, 381, 489, 596 };
        for (int i = 0; i < 5; i++) Dm.T(g, names[i], xs[i], 84, 97, 24, 13F, Dm.Muted, true);
        Dm.T(g, Real ? Lang.T("Локальный J2534 · x86", "Local J2534 · x86")
            : Lang.T("Профиль сети и отказов", "Network and fault profile"),
            35, 142, 438, 25, 13F, Dm.Muted, true);
        // The hint depends on mode, on whether adapters were found and, in simulation, on whether
        // a fault profile (index 4 or higher) is selected.
        string detail = Real
            ? profile.Items.Count == 0
                ? Lang.T("Нет локального J2534 x86. Установите драйвер стенда и заново откройте окно.",
                    "No local x86 J2534 adapter found. Install the bench driver and reopen this window.")
                : Lang.T("Только стенд. Проверьте оба ID. Закройте сторонние программы J2534.",
                    "Test bench only. Check both IDs and close other J2534 applications.")
            : profile.SelectedIndex >= 4
                ? Lang.T("Тест отказа. Ожидается остановка после двух ответов. Потерянная команда не повторяется.",
                    "Fault test. The bridge should stop after two responses. The lost command will not be repeated.")
                : Lang.T("Без оборудования и интернета. В модели учтены задержка сети и 12 мс на каждый ответ.",
                    "No hardware or internet required. The model includes network latency and 12 ms per response.");
        Dm.T(g, detail, 35, 199, 835, 25, 13F, Real ? Dm.Amber : Dm.Muted, false);
        for (int i = 0; i < 4; i++) {
            int x = statXs[i];
            // The last box, elapsed time, is drawn 17 pixels wider than the other three.
            Dm.Box(g, x - 15, 243, 210 + (i == 3 ? 17 : 0), 77, Dm.White, Dm.Line, 10);
            Dm.T(g, statNames[i], x, 250, 184, 22, 14F, Dm.Muted, true);
            string value = i == 0 ? sent.ToString()
                : i == 1 ? received.ToString()
                : i == 2 ? Dm.SizeText(bytes)
                : elapsed.ToString("N0", Lang.Culture) + Lang.T(" мс", " ms");
            Dm.T(g, value, x, 271, 184, 39, 23F, Dm.Ink, true);
        }
        Dm.Box(g, 16, 333, 872, 289, Dm.White, Dm.Line, 10);
        Dm.Dot(g, 40, 358, state);
        Dm.T(g, status, 56, 341, 642, 34, 15F, state, true);
    }
    /// <summary>
    /// Called on the worker thread. Throwing here raises an IOException in the reporting code
    /// instead of letting the queue grow without limit when the UI falls behind.
    /// </summary>
    void Report(CanEvent ev) {
        if (queue.Count >= 2048) {
            throw new IOException(
                Lang.T("Очередь событий заполнена. Мост остановлен.",
                    "Event queue full. Bridge stopped."));
        }
        queue.Enqueue(ev);
    }
    /// <summary>
    /// Runs only on the UI thread. With nothing queued during a real run it still repaints, so the
    /// wall-clock elapsed time set by the timer keeps moving.
    /// </summary>
    void Flush() {
        if (queue.IsEmpty) {
            if (stop != null && Real) view.Invalidate();
            return;
        }
        feed.BeginUpdate();
        CanEvent ev;
        while (queue.TryDequeue(out ev)) {
            // A "ready" event switches the status to "bridge active" only while a real run is
            // still going and has not been cancelled.
            if (Real && stop != null && !stop.IsCancellationRequested
                && ev.Kind == "ready") {
                status = Lang.T("Мост активен   ·   ", "Bridge active   ·   ")
                    + req.Text + " → " + res.Text
                    + Lang.T("   ·   сеанс занят CAN Bridge",
                    "   ·   session in use by CAN Bridge");
                state = Dm.Green;
            }
            // Caps history at 2000: adding event 2001 first drops the oldest one.
            if (history.Count >= 2000) history.Dequeue();
            history.Enqueue(ev);
            if (ev.Kind == "to-client") sent++;
            else if (ev.Kind == "to-tablet") received++;
            // elapsed takes the largest event time seen, so an event with an earlier timestamp
            // never moves the clock backwards.
            bytes += ev.Size; elapsed = Math.Max(elapsed, ev.Time);
            if (feed.Items.Count >= 250) feed.Items.RemoveAt(0);
            var item = new ListViewItem(new String[] { ev.Time.ToString(),
                ev.Caption, ev.Id ?? "", ev.Id == null ? "" : ev.Size.ToString(),
                ev.Info ?? "" }) {
                // Events without a CAN ID are status lines: muted colour and empty ID and byte
                // columns. Frames to the client are blue and frames to the tablet are green.
                ForeColor = ev.Id == null ? Dm.Muted : ev.Kind == "to-client" ? Color.FromArgb(25, 75, 155) : Dm.Green,
                ToolTipText = ev.Info
            };
            feed.Items.Add(item);
        }
        feed.ShowItemToolTips = true;
        // The queue was not empty, so at least one row was just added and Count - 1 is a valid
        // index.
        feed.EndUpdate(); feed.EnsureVisible(feed.Items.Count - 1);
        view.Invalidate();
    }
    /// <summary>
    /// Only requests cancellation and disables the button; Toggle's finally block re-enables it
    /// once the worker has returned.
    /// </summary>
    void Stop() {
        if (stop != null) {
            stop.Cancel(); start.Enabled = false; status = Lang.T("Закрываем каналы…", "Closing channels…"); view.Invalidate();
        }
    }
    /// <summary>
    /// Starts a run, or cancels the active one when stop is already set.
    /// </summary>
    internal async Task Toggle() {
        if (stop != null) {
            Stop();
            return;
        }
        CanRoute route;
        try {
            // Built from the trimmed IDs. The flags are 29-bit (width index 1) and ISO-TP
            // (protocol index 0), and any exception from the constructor becomes the status text.
            route = new CanRoute(
                req.Text.Trim(), res.Text.Trim(),
                bits.SelectedIndex == 1, protocol.SelectedIndex == 0);
        } catch (Exception ex) {
            state = Dm.Bad; status = ex.Message; view.Invalidate();
            return;
        }
        int profileIndex = profile.SelectedIndex;
        bool real = Real, paced = pace.Checked;
        String library = null;
        if (real) {
            owner = connected();
            if (owner == null || profile.SelectedItem == null) {
                status = Lang.T("Нужны подключённый клиент и адаптер стенда.",
                    "Connect the client and select a bench adapter.");
                state = Dm.Bad; view.Invalidate(); return;
            }
            // The confirmation defaults to No, so pressing Enter does not start forwarding.
            if (MessageBox.Show(this,
                Lang.T("Подтвердите, что оба адаптера подключены к испытательным стендам. Мост передаёт команды без проверки их назначения.\r\n\r\n",
                    "Confirm that both adapters are connected to test benches. The bridge forwards commands without checking their purpose.\r\n\r\n")
                    + protocol.Text + "   " + route.Format(true)
                    + " → " + route.Format(false)
                    + Lang.T("   /   500 кбит/с\r\nПродолжить?", "   /   500 kbit/s\r\nContinue?"),
                Lang.T("Передача через J2534", "J2534 transmission"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                return;
            }
            // The operator is checked again after the modal dialog, because the connection may
            // have changed while it was open.
            if (!object.ReferenceEquals(connected(), owner)) {
                status = Lang.T("Связь с клиентом изменилась.",
                    "The client connection has changed.");
                state = Dm.Bad; view.Invalidate(); return;
            }
            library = ((Adapter)profile.SelectedItem).Library;
            active = new CanOperatorSession(owner);
        }
        // The local copy lets the finally block dispose this run's source even though stop is
        // cleared there.
        CancellationTokenSource token = stop = new CancellationTokenSource();
        sent = received = 0; bytes = elapsed = 0; history.Clear(); feed.Items.Clear();
        wall.Restart();
        foreach (Control c in new Control[] { mode, protocol, profile, bits, req, res, pace, save }) c.Enabled = false;
        start.Text = Lang.T("Остановить", "Stop");
        start.Accent = false;
        start.Danger = true;
        start.Invalidate(); status = real ? Lang.T("Открываем J2534 · только для стенда", "Opening J2534 · test bench only") : Lang.T("Выполняется проверка…", "Running test…"); state = Dm.Amber; view.Invalidate();
        // The first event has no ID, so Flush shows it as a muted line that records the mode,
        // protocol, width, route and profile.
        Report(new CanEvent {
            Kind = real ? Lang.T("Стенд", "Test bench") : Lang.T("Модель", "Simulation"),
            Info = protocol.Text + " / " + bits.Text + " / "
                + route.Format(true) + " → " + route.Format(false)
                + " / " + profile.Text
        });
        CanBench model = null;
        // Runs on a thread-pool thread. model is assigned before Task.Run starts, so the
        // simulation branch sees the constructed bench.
        Action work = delegate {
            if (real) {
                active.Run(library, route, Report, token.Token);
            } else {
                model.Run();
            }
        };
        try {
            if (!real) model = new CanBench(route, profileIndex, paced, Report, token.Token);
            await Task.Run(work);
            Flush(); state = Dm.Green;
            // For example, 6 received against 4 matched exchanges appends "interim: 2"; 4
            // exchanges with a summed latency of 50 ms show an average of 12.5 ms.
            String replies = received > model.Exchanges
                ? Lang.T("   ·   промежуточных: ",
                    "   ·   interim: ") + (received - model.Exchanges)
                : "";
            status = string.Format(Lang.Culture,
                Lang.T("Совпало: {0} из {1}{2}   ·   среднее {3:F1} мс   ·   макс. {4} мс",
                    "Matched: {0} of {1}{2}   ·   avg. {3:F1} ms   ·   max. {4} ms"),
                model.Exchanges, model.Writes, replies,
                model.SumLatency / (double)model.Exchanges,
                model.MaxLatency);
        } catch (OperationCanceledException) {
            state = Dm.Muted;
            status = Lang.T("Остановлено пользователем", "Stopped by user");
        } catch (Exception ex) {
            // A failure counts as a pass only when the fault profile raised its matching exception
            // type after exactly 2 responses to 3 writes: 4 with IOException, 5 with
            // TimeoutException, 6 with InvalidDataException.
            bool expected = model != null && model.Exchanges == 2
                && model.Writes == 3 && ((profileIndex == 4
                    && ex is IOException) || (profileIndex == 5
                    && ex is TimeoutException) || (profileIndex == 6
                    && ex is InvalidDataException));
            state = expected ? Dm.Green : Dm.Bad;
            status = expected
                ? Lang.T("Защита сработала · 2 ответа, 3 запроса, повторов нет",
                    "Stopped as expected · 2 responses, 3 requests, no retries")
                : ex.Message;
            // Enqueued directly rather than through Report, so the queue limit cannot throw again
            // inside this handler.
            queue.Enqueue(new CanEvent {
                Time = model == null ? wall.ElapsedMilliseconds : model.Elapsed,
                Kind = Lang.T("Остановка", "Stopped"), Info = ex.Message
            });
        } finally {
            // The last Flush drains whatever the worker queued before it ended, so history is
            // complete before Save is enabled.
            wall.Stop(); Flush();
            stop = null; token.Dispose();
            active = null; owner = null;
            foreach (Control c in new Control[] { protocol, profile, bits, req, res, pace, start })
                c.Enabled = true;
            // Mode stays locked when there is only the simulator entry, and Save is enabled only
            // if the run left any history.
            mode.Enabled = mode.Items.Count > 1; save.Enabled = history.Count > 0;
            start.Text = Real
                ? Lang.T("Открыть мост", "Open bridge")
                : Lang.T("Запустить тест", "Run test");
            start.Accent = true;
            start.Danger = false;
            start.Invalidate();
            view.Invalidate(); if (exitAfter) Close();
        }
    }
    /// <summary>
    /// Wraps a field in double quotes and doubles any inner quotes; a value starting with = + - @
    /// or a line break or tab gets a leading apostrophe so spreadsheet programs do not read it as a
    /// formula. For example, -5 becomes "'-5", a"b becomes "a""b" and null becomes "".
    /// </summary>
    static String Csv(String s) {
        s = s ?? "";
        if (s.Length > 0 && "=+-@\r\n\t".IndexOf(s[0]) >= 0) s = "'" + s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Writes the whole kept history, up to 2000 rows, not only the rows still visible in the list.
    /// </summary>
    void Export() {
        using (var dialog = new SaveFileDialog {
            FileName = "DiagMost-CAN-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv",
            Filter = "CSV (*.csv)|*.csv", OverwritePrompt = true
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                // Overwrites the chosen file and writes UTF-8 with a byte-order mark. Time and
                // size are written unquoted, and the text fields go through Csv.
                using (var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true))) {
                    writer.WriteLine(Lang.T(
                        "Время_мс;Направление;CAN_ID_HEX;Байт;Данные_первые_16_байт_или_событие",
                        "Time_ms;Direction;CAN_ID_HEX;Bytes;First_16_bytes_or_event"));
                    foreach (CanEvent ev in history)
                        writer.WriteLine(ev.Time + ";" + Csv(ev.Caption) + ";" + Csv(ev.Id)
                            + ";" + ev.Size + ";" + Csv(ev.Info));
                }
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, Lang.T("Сохранение", "Save")); }
        }
    }
}
