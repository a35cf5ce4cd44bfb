/*
 * An owner-drawn header button that checks for a newer release in the background when the owner
 * form is first shown and then every six hours, and relabels itself when one is found. A click
 * opens a modal dialog that checks again and saves the installer. The dialog reports each check
 * result back through the button's Mark callback, so both show the same state. After a successful
 * save, the button asks the owner to close for the update and hands the exact release and saved
 * file to the verified launch, which starts the installer through the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Windows.Forms.Timer;

internal sealed class UpdateButton : Button {
    private readonly string role;
    private readonly Func<bool> busy;
    private readonly Func<string, string> proof;
    private readonly string version;
    private readonly Timer timer;
    /// <summary>
    /// offered drives the label and colour. checking keeps probes from overlapping. inDialog blocks
    /// repeated clicks and background probes while the dialog is open.
    /// </summary>
    private bool offered, checking, inDialog;
    /// <summary>
    /// Each click increments this. Probe captures it before awaiting and drops its result if it
    /// changed, so a late background answer cannot overwrite what the dialog already reported
    /// through Mark.
    /// </summary>
    private int generation;

    internal UpdateButton(Shell owner, string role, Func<bool> busy, Func<string, string> proof) {
        this.role = role;
        this.busy = busy;
        this.proof = proof;
        version = typeof(UpdateButton).Assembly.GetName().Version.ToString(3);
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        // UserPaint with Opaque leaves all drawing to OnPaint, which clears the background itself.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Dm.Dark;
        AccessibleRole = AccessibleRole.PushButton;
        // Sets the "no update" label and accessible name before any check has run.
        Mark(null);
        // 21600000 ms is six hours. The timer starts only from the owner's Shown event, which also
        // runs one probe immediately.
        timer = new Timer { Interval = 21600000 };
        owner.Shown += delegate { timer.Start(); Probe(); };
        timer.Tick += delegate { Probe(); };
        Click += delegate {
            if (inDialog) return;
            // An active session or adapter check refuses the update outright, before the dialog
            // opens.
            if (busy()) {
                MessageBox.Show(owner,
                    "Завершите сеанс или проверку адаптера перед обновлением.",
                    "Обновления DiagMost", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            inDialog = true;
            // Invalidates any probe already in flight, because the dialog runs its own check and
            // calls Mark itself.
            generation++;
            try {
                using (UpdateDialog dialog = new UpdateDialog(
                    role, version, busy, proof, Mark)) {
                    // Cancel, close, or a dialog that ended without a saved file leaves everything
                    // as it was.
                    if (dialog.ShowDialog(owner) != DialogResult.OK
                        || dialog.SavedFile == null) return;
                    // The checked release is passed to the exact installer
                    // inspected by the user — no "latest" lookup in between.
                    string file = dialog.SavedFile;
                    UpdateRelease release = dialog.DownloadedRelease;
                    // The installer is started only through the callback handed to CloseForUpdate.
                    // If that returns false and the owner still exists, the user is told autostart
                    // was dropped and where the file lies.
                    if (!owner.CloseForUpdate(busy, delegate {
                        StartInstaller(release, file);
                    }) && !owner.IsDisposed) {
                        MessageBox.Show(owner,
                            "Диагностика продолжается или закрытие отменено. Автозапуск отменён.\r\n"
                            + "Файл сохранён в " + file,
                            "Обновления DiagMost", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            } finally { inDialog = false; }
        };
        Disposed += delegate { timer.Dispose(); };
    }

    private void StartInstaller(UpdateRelease release, string path) {
        try {
            // LaunchVerified receives the release, role, version and path together with a launcher
            // delegate. The delegate starts the file it is given through the shell, with the
            // system directory as working directory.
            UpdateService.LaunchVerified(release, role, version, path, delegate(string file) {
                ProcessStartInfo start = new ProcessStartInfo(file) {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.SystemDirectory
                };
                using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start)) {
                    // Process.Start with shell execute can return null when no new process is
                    // reported; that is turned into an error so it reaches the warning below.
                    if (process == null)
                        throw new InvalidOperationException(
                            "Windows не подтвердила запуск установщика.");
                }
            });
        }
        catch (Exception ex) {
            System.ComponentModel.Win32Exception w = ex as System.ComponentModel.Win32Exception;
            // A Win32Exception with native code 1223 ends quietly; every other failure shows a
            // warning naming the saved path.
            if (w != null && w.NativeErrorCode == 1223) return;
            MessageBox.Show("Не удалось запустить установщик.\r\n" + ex.Message
                + "\r\n\r\nОткройте DiagMost и повторите обновление.\r\nФайл: " + path,
                "Обновления DiagMost", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Null means no update is offered. This also serves as the dialog's callback, so it may run
    /// after disposal and returns early then.
    /// </summary>
    private void Mark(UpdateRelease r) {
        if (IsDisposed) return;
        offered = r != null;
        Text = offered ? "Скачать " + r.Version : "Обновления";
        AccessibleName = "Обновления DiagMost. Установлена версия "
            + version + (offered ? ". Доступна " + r.Version : "");
        Invalidate();
    }

    // Background only, and never more than one request at a time. Failures are
    // deliberately silent: DiagMost must not offer updates because the network
    // is unavailable or because the diagnostic service was temporarily busy.
    private async void Probe() {
        // Skips the check if one is already running, the dialog is open, the control is gone, the
        // owner reports busy, or test mode is on.
        if (checking || inDialog || IsDisposed || busy() || PublicRoot.TestMode) return;
        checking = true;
        // The local copy shadows the field; the comparison after the await detects a click made
        // during the check.
        int generation = this.generation;
        try {
            UpdateRelease r = await Task.Run(
                () => UpdateService.Check(role, version));
            if (!IsDisposed && generation == this.generation) Mark(r);
        } catch (Exception) {
        } finally { checking = false; }
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Dm.Dark);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // The hover state is read from the cursor position at paint time rather than tracked by
        // mouse events.
        bool hot = ClientRectangle.Contains(PointToClient(Cursor.Position));
        // An offered update is drawn in yellow at 13 pt; otherwise the label is white on hover and
        // pale at rest, at 14 pt.
        Dm.T(g, Text, 0, 10, Width - 15, 24, offered ? 13f : 14f,
            offered ? Dm.Yellow : hot ? Dm.White : Dm.Pale, true, true, false);
        Dm.T(g, (role == "client" ? "Клиент" : "J2534") + "   /   " + version,
            0, 33, Width - 15, 20, 12f, Dm.Pale, false, true, false);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g,
                new Rectangle(4, 5, Width - 10, Height - 10), Dm.White, Dm.Dark);
    }
}

// Shows the current build, checks for an available release, saves the
// installer by explicit user action and hands it back to the caller.
internal sealed class UpdateDialog : Form {
    private readonly string role, current;
    private readonly Func<bool> busy;
    private readonly Func<string, string> proof;
    private readonly Action<UpdateRelease> mark;
    private readonly Label status = new Label(), description = new Label(), build = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly ActionButton action = new ActionButton("Скачать и установить", true);
    private readonly ActionButton close = new ActionButton("Закрыть", false);
    /// <summary>
    /// Non-null only while Save is downloading; FormClosing treats that as "download in progress".
    /// </summary>
    private CancellationTokenSource cancel;
    /// <summary>
    /// Null makes the action button run Check; a found release makes it run Save. A failed download
    /// resets it to null.
    /// </summary>
    private UpdateRelease release;

    internal string SavedFile { get; private set; }
    internal UpdateRelease DownloadedRelease { get { return release; } }

    internal UpdateDialog(string role, string current, Func<bool> busy,
        Func<string, string> proof, Action<UpdateRelease> mark) {
        this.role = role;
        this.current = current;
        this.busy = busy;
        this.proof = proof;
        this.mark = mark;
        Text = "Обновления DiagMost";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        ClientSize = new Size(500, 266);
        BackColor = Dm.White;
        Font = Dm.F(14f, false, false);
        ForeColor = Dm.Ink;
        build.BackColor = Dm.Dark;
        build.ForeColor = Dm.Pale;
        build.Font = Dm.F(14f, true, false);
        build.TextAlign = ContentAlignment.MiddleLeft;
        build.Padding = new Padding(20, 0, 0, 0);
        build.Text = "DiagMost   /   " + (role == "client" ? "Клиент" : "Оператор")
            + "   /   " + current;
        Dm.Put(this, build, 0, 0, 500, 46);
        status.Font = Dm.F(20f, true, false);
        description.ForeColor = Dm.Muted;
        Dm.Put(this, status, 20, 63, 460, 33);
        Dm.Put(this, description, 21, 103, 458, 72);
        Dm.Put(this, bar, 23, 180, 454, 6);
        bar.Visible = false;
        Dm.Put(this, close, 130, 207, 126, 38);
        Dm.Put(this, action, 266, 207, 213, 38);
        action.Enabled = false;
        action.Click += async delegate {
            if (release == null) await Check(); else await Save();
        };
        close.Click += delegate { Close(); };
        // While downloading, any close request cancels the token. A user close is also refused and
        // the button disabled, so the form stays open until Save's finally re-enables it.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (cancel == null) return;
            cancel.Cancel();
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                close.Enabled = false;
                close.Text = "Отмена…";
            }
        };
        // Checks as soon as the dialog appears, without waiting for a click.
        Shown += async delegate { await Check(); };
        CancelButton = close;
    }

    private void ShowState(string title, string body, string button, bool enabled) {
        status.Text = title;
        description.Text = body;
        action.Text = button;
        action.Enabled = enabled;
    }

    private async Task Check() {
        ShowState("Проверяем обновления", "Ищем утверждённую версию для этой программы.", "Проверяем…", false);
        try {
            UpdateRelease r = await Task.Run(() => UpdateService.Check(role, current));
            if (IsDisposed) return;
            release = r;
            // Keeps the header button in step with what the dialog found, including null.
            mark(r);
            if (r == null)
                ShowState("Обновлений нет", "Установлена версия " + current + ". Когда выйдет новая версия, в шапке программы появится кнопка скачивания.", "Проверить ещё", true);
            else
                ShowState("Доступна версия " + r.Version,
                    "Размер установщика — " + Dm.SizeText(r.Size) + ". Выберите папку для сохранения. После проверки файла DiagMost закроется и откроет мастер установки.",
                    "Скачать и установить", true);
        }
        catch (Exception ex) {
            if (!IsDisposed) ShowState("Не удалось проверить версию", ex.Message, "Повторить", true);
        }
    }

    private async Task Save() {
        // Busy is checked here and again after the save dialog, because that dialog is modal and a
        // session can start while it is open.
        if (busy()) { Close(); return; }
        string target;
        // The file type and file name are fixed; only its folder and optional
        // custom name are user choice. The download itself occurs only after OK.
        using (SaveFileDialog dialog = new SaveFileDialog()) {
            dialog.Filter = "Установщик DiagMost (*.exe)|*.exe";
            dialog.DefaultExt = "exe";
            dialog.AddExtension = true;
            // For role "client" and version 2.5.0 this gives DiagMost-Client-2.5.0.exe; any other
            // role gives Operator.
            dialog.FileName = "DiagMost-" + (role == "client" ? "Client" : "Operator")
                + "-" + release.Version + ".exe";
            string downloads = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) dialog.InitialDirectory = downloads;
            // No overwrite prompt is needed, because an existing file is rejected right after the
            // dialog closes.
            dialog.OverwritePrompt = false;
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            target = dialog.FileName;
        }
        if (File.Exists(target)) {
            MessageBox.Show(this,
                "Такой файл уже есть. Выберите новое имя или другую папку.", Text);
            return;
        }
        // If CheckLaunchPath throws, its message is shown and nothing is downloaded.
        try { UpdateService.CheckLaunchPath(target); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); return; }
        if (busy()) { Close(); return; }
        cancel = new CancellationTokenSource();
        CancellationToken token = cancel.Token;
        close.Text = "Отменить";
        bar.Value = 0;
        bar.Visible = true;
        ShowState("Скачиваем версию " + release.Version, "После проверки файла DiagMost закроется и откроет мастер установки.", "Загрузка…", false);
        // Progress created on the UI thread posts reports back to it. Reports that arrive after
        // the form is disposed or cancel is cleared are ignored.
        IProgress<int> progress = new Progress<int>(delegate(int p) {
            if (!IsDisposed && cancel != null) {
                bar.Value = p;
                action.Text = p + " %";
            }
        });
        try {
            // The download runs on the thread pool with the proof function, progress reporting and
            // cancellation token.
            await Task.Run(() =>
                UpdateService.Download(release, target, proof, progress.Report, token));
            if (!IsDisposed && !Disposing) {
                // A cancel that lands after the download finished still counts as cancelled, so
                // SavedFile stays null and the message may say the file was kept.
                token.ThrowIfCancellationRequested();
                SavedFile = target;
            }
        }
        catch (OperationCanceledException) {
            if (!IsDisposed)
                ShowState("Обновление отменено", File.Exists(target)
                    ? "Файл уже сохранён. Установщик не запускался." : "Установщик не запускался.",
                    "Скачать и установить", true);
        }
        catch (Exception ex) {
            if (!IsDisposed) {
                // Clearing the release sends the next click back to Check instead of retrying the
                // download.
                release = null;
                ShowState("Загрузка не завершена", ex.Message, "Проверить ещё", true);
            }
        }
        finally {
            // Clearing cancel here marks the download as over for FormClosing and for late
            // progress reports.
            cancel.Dispose();
            cancel = null;
            if (!IsDisposed) {
                bar.Visible = false;
                close.Text = "Закрыть";
                close.Enabled = true;
            }
        }
        // Setting DialogResult closes the modal dialog; the button then reads SavedFile and
        // DownloadedRelease.
        if (SavedFile != null && !IsDisposed && !Disposing) DialogResult = DialogResult.OK;
    }
}
