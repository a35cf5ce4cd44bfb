/*
 * Modal dialog that checks for an update as soon as it is shown, then lets the user save the
 * installer to a chosen path and download it with progress and cancellation. One action button
 * runs Check while no release is held and Save once one is. The host supplies three callbacks:
 * busy can abort a download by closing the dialog, proof is handed to UpdateService.Download, and
 * mark receives each check result. After a completed download, SavedFile is set and DialogResult
 * becomes OK, which ends the modal loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class UpdateDialog : Form {
    private readonly string role;
    private readonly string current;
    private readonly Func<bool> busy;
    /// <summary>
    /// Not used here except to pass unchanged into UpdateService.Download.
    /// </summary>
    private readonly Func<string, string> proof;
    /// <summary>
    /// Called after every successful check with its result, including null when there is no update.
    /// </summary>
    private readonly Action<UpdateRelease> mark;
    private readonly Label status = new Label();
    private readonly Label description = new Label();
    private readonly Label build = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly ActionButton action;
    private readonly ActionButton close = new ActionButton(Lang.T("Закрыть", "Close"), false);
    /// <summary>
    /// Non-null only from the start of a download until its finally block. FormClosing treats it as
    /// the "download running" flag.
    /// </summary>
    private CancellationTokenSource cancel;
    /// <summary>
    /// Null makes the action button re-check. Set by Check and cleared when a download fails.
    /// </summary>
    private UpdateRelease release;
    private static string InstallLabel { get { return Lang.T("Скачать и установить", "Download and install"); } }
    /// <summary>
    /// Set only when Download returns and no cancellation was requested afterwards.
    /// </summary>
    internal string SavedFile { get; private set; }
    internal UpdateRelease DownloadedRelease { get { return release; } }
    internal UpdateDialog(string role, string current, Func<bool> busy, Func<string, string> proof, Action<UpdateRelease> mark) {
        this.role = role; this.current = current; this.busy = busy; this.proof = proof; this.mark = mark;
        action = new ActionButton(InstallLabel, true);
        Text = Lang.T("Обновления DiagMost", "DiagMost updates"); StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        ClientSize = new Size(500, 266); BackColor = Dm.White; Font = Dm.F(14); ForeColor = Dm.Ink;
        build.BackColor = Dm.Dark; build.ForeColor = Dm.Pale; build.Font = Dm.F(14, true); build.TextAlign = ContentAlignment.MiddleLeft;
        build.Padding = new Padding(20, 0, 0, 0); build.Text = "DiagMost   /   " + (role == "client" ? Lang.T("Клиент", "Client") : Lang.T("Оператор", "Operator")) + "   /   " + current;
        Dm.Put(this, build, 0, 0, 500, 46); status.Font = Dm.F(20, true); description.ForeColor = Dm.Muted;
        Dm.Put(this, status, 20, 63, 460, 33); Dm.Put(this, description, 21, 103, 458, 72); Dm.Put(this, bar, 23, 180, 454, 6);
        bar.Visible = false; Dm.Put(this, close, 130, 207, 126, 38); Dm.Put(this, action, 266, 207, 213, 38);
        action.Enabled = false; action.Click += async delegate { if (release != null) await Save(); else await Check(); };
        close.Click += delegate { Close(); };
        // While a download runs, closing requests cancellation. A close started by the user is
        // held back until the download unwinds and the finally block re-enables the button. Other
        // close reasons proceed, and the IsDisposed checks after each await then stop further UI
        // updates.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (cancel == null) return;
            cancel.Cancel();
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true; close.Enabled = false; close.Text = Lang.T("Отмена…", "Canceling…");
            }
        };
        // The check starts only after the form is visible, so the "checking" state is seen while
        // it runs.
        Shown += async delegate { await Check(); };
        CancelButton = close;
    }
    private void ShowState(string title, string body, string button, bool enabled) {
        status.Text = title; description.Text = body; action.Text = button; action.Enabled = enabled;
    }
    private async Task Check() {
        ShowState(Lang.T("Проверяем обновления", "Checking for updates"),
            Lang.T("Ищем утверждённую версию для этой программы.", "Looking for an approved release for this app."),
            Lang.T("Проверяем…", "Checking…"), false);
        try {
            UpdateRelease result = await Task.Run(delegate { return UpdateService.Check(role, current); });
            // The dialog may have been closed while the check ran on a worker thread.
            if (IsDisposed) return;
            release = result; mark(release);
            if (release == null) ShowState(Lang.T("Обновлений нет", "Up to date"),
                string.Format(Lang.T("Установлена версия {0}. Когда выйдет новая версия, в шапке программы появится кнопка скачивания.",
                "Version {0} is installed. A download button will appear in the header when an update is available."), current),
                Lang.T("Проверить ещё", "Check again"), true);
            else ShowState(Lang.T("Доступна версия ", "New version available: ") + release.Version,
                string.Format(Lang.T("Размер установщика — {0}. Выберите папку для сохранения. После проверки файла DiagMost закроется и откроет мастер установки.",
                "Installer size: {0}. Choose a folder. Once DiagMost verifies the file, it will close and start the installer."), Dm.SizeText(release.Size)),
                UpdateDialog.InstallLabel, true);
        } catch (Exception ex) {
            if (IsDisposed) return;
            ShowState(Lang.T("Не удалось проверить версию", "Could not check for updates"), ex.Message,
                Lang.T("Повторить", "Retry"), true);
        }
    }
    private async Task Save() {
        // Busy hosts get no download; the dialog just closes.
        if (busy()) { Close(); return; }
        string target;
        using (SaveFileDialog dialog = new SaveFileDialog()) {
            dialog.Filter = Lang.T("Установщик DiagMost (*.exe)|*.exe", "DiagMost installer (*.exe)|*.exe");
            dialog.DefaultExt = "exe"; dialog.AddExtension = true;
            dialog.FileName = "DiagMost-" + (role == "client" ? "Client" : "Operator") + "-" + release.Version + ".exe";
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) dialog.InitialDirectory = downloads;
            // Overwrite prompting is off because existing files are refused below instead of
            // replaced.
            dialog.OverwritePrompt = false; dialog.RestoreDirectory = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            target = dialog.FileName;
        }
        if (File.Exists(target)) {
            MessageBox.Show(this, Lang.T("Такой файл уже есть. Выберите новое имя или другую папку.",
                "This file already exists. Choose a different name or folder."), Text);
            return;
        }
        // Any exception from the launch-path check is shown and stops the save before anything is
        // downloaded.
        try { UpdateService.CheckLaunchPath(target); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); return; }
        // Checked again because the host may have become busy while the file dialog was open.
        if (busy()) { Close(); return; }
        cancel = new CancellationTokenSource(); CancellationToken token = cancel.Token;
        close.Text = Lang.T("Отменить", "Cancel"); bar.Value = 0; bar.Visible = true;
        ShowState(Lang.T("Скачиваем версию ", "Downloading version ") + release.Version,
            Lang.T("После проверки файла DiagMost закроется и откроет мастер установки.",
            "Once DiagMost verifies the file, it will close and start the installer."), Lang.T("Загрузка…", "Downloading…"), false);
        // Progress<T> posts reports back to the UI thread it was created on. Reports that arrive
        // after the finally block clears cancel are ignored.
        IProgress<int> progress = new Progress<int>(delegate(int p) {
            if (!IsDisposed && cancel != null) { bar.Value = p; action.Text = p + " %"; }
        });
        try {
            await Task.Run(delegate { UpdateService.Download(release, target, proof, delegate(int p) { progress.Report(p); }, token); });
            // A cancel that lands after Download has returned still counts as cancelled, so
            // SavedFile stays unset even though the file is complete.
            if (IsDisposed || Disposing) return; token.ThrowIfCancellationRequested();
            SavedFile = target;
        } catch (OperationCanceledException) {
            // The release is kept, so the button offers to install again and runs Save, not Check.
            if (!IsDisposed) ShowState(Lang.T("Обновление отменено", "Update canceled"),
                (File.Exists(target) ? Lang.T("Файл уже сохранён. Установщик не запускался.", "The file was saved. The installer did not start.")
                 : Lang.T("Установщик не запускался.", "The installer did not start.")), UpdateDialog.InstallLabel, true);
        } catch (Exception ex) {
            // Clearing release makes the next click run a fresh Check.
            if (!IsDisposed) { release = null; ShowState(Lang.T("Загрузка не завершена", "Download incomplete"), ex.Message, Lang.T("Проверить ещё", "Check again"), true); }
        } finally {
            // Runs on every outcome. It disposes the token source and clears cancel so FormClosing
            // stops intercepting.
            cancel.Dispose(); cancel = null;
            if (!IsDisposed) { bar.Visible = false; close.Text = Lang.T("Закрыть", "Close"); close.Enabled = true; }
        }
        if (SavedFile != null && !IsDisposed && !Disposing) DialogResult = DialogResult.OK;
    }
}
