/*
 * Summarises a J2534 call log as text and shows it in a window. Read pairs each BEGIN line with
 * its END line by process id and call number. It reports only finished calls whose END line has
 * negative or pending response codes or a nonzero rc, and keeps the last 60 of them, newest first.
 * Along the way it tracks the last written CAN frame per channel, so each report can show the
 * request or the previous transmit. Show puts Read's text in a window and reruns it on Refresh and
 * whenever the owner's language changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class LogReview
{
    static readonly Regex Head = new Regex(@" pid=(\d+) tid=\d+ #(\d+) (BEGIN|END) (PassThru\w+) local=(\d\d:\d\d:\d\d\.\d{3}) ");
    static readonly Regex Tx = new Regex(@" \| TX [^|]*?CAN=([0-9A-F]{8})[^|]*? data=([A-F0-9 ]+)");
    static readonly Regex Nrc = new Regex(@"(NEGATIVE|PENDING) service=0x([0-9A-F]{2}) NRC=0x([0-9A-F]{2}) (\w+)");
    static readonly Regex Status = new Regex(@" rc=(-?\d+) (\w+) source=(\w+)");

    /// <summary>
    /// Returns the value after " key=" up to the next space or the end of the line, or "" if the
    /// key is absent. The leading space stops "count" from matching inside a longer key. For "a
    /// handle=5 b", the match is at 1, so start becomes 1+6+2=9 and the result is "5".
    /// </summary>
    static string Field(string line, string key)
    {
        int start = line.IndexOf(" " + key + "=", StringComparison.Ordinal);
        if (start < 0)
            return "";
        start += key.Length + 2;
        int end = line.IndexOf(' ', start);
        return end < 0 ? line.Substring(start) : line.Substring(start, end - start);
    }

    public static string Read(string path)
    {
        Dictionary<string, string> pending = new Dictionary<string, string>();
        Dictionary<string, string> lastTx = new Dictionary<string, string>();
        Queue<string> results = new Queue<string>();
        string lastHeader = "";
        string lastId = "";
        string lastTime = "";
        string line;
        long events = 0;
        // Sharing read, write and delete lets a log that another process still holds open be read.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
        {
            while ((line = reader.ReadLine()) != null)
            {
                Match head = Head.Match(line);
                if (!head.Success)
                    continue;
                string pid = head.Groups[1].Value;
                string id = "#" + head.Groups[2].Value;
                // The key joins pid and call number, so equal numbers from different processes
                // don't collide.
                string key = pid + id;
                string operation = head.Groups[4].Value;
                string time = head.Groups[5].Value;
                if (head.Groups[3].Value == "BEGIN")
                {
                    pending[key] = line;
                    // Opening a device clears the remembered TX of every channel, in all
                    // processes.
                    if (operation == "PassThruOpen")
                        lastTx.Clear();
                    continue;
                }
                string start;
                // END lines with no BEGIN seen are skipped. The BEGIN is removed before the status
                // check, so an END without a status also drops its entry.
                if (!pending.TryGetValue(key, out start))
                    continue;
                pending.Remove(key);
                Match status = Status.Match(line);
                if (!status.Success)
                    continue;
                string app = Field(start, "app");
                // A channel is pid plus the handle from the BEGIN line, matching how lastTx is
                // keyed.
                string channel = pid + "." + Field(start, "handle");
                string details = time + "  " + app + "  " + id + "  " + operation;
                if (operation == "PassThruIoctl")
                    details += " " + Field(start, "ioctl");
                if (operation == "PassThruDisconnect")
                    lastTx.Remove(channel);

                string txSummary;
                lastTx.TryGetValue(channel, out txSummary);
                Match tx = Tx.Match(start);
                if (operation == "PassThruWriteMsgs" && tx.Success)
                {
                    string payload = tx.Groups[2].Value.Trim();
                    txSummary = id + "  CAN " + tx.Groups[1].Value + "   " + payload;
                    // A write counts as confirmed only when rc is 0 and the count does not start
                    // with "0/". This runs before the empty-response skip, so successful writes
                    // still update lastTx and the header.
                    if (status.Groups[1].Value == "0" && !Field(line, "count").StartsWith("0/"))
                    {
                        lastTx[channel] = txSummary;
                        lastHeader = time + "  " + app + "  " + txSummary;
                    }
                    txSummary = Lang.T("Запрос   ", "Request   ") + txSummary;
                }
                else if (txSummary != null)
                    txSummary = Lang.T("Предыдущий TX на канале   ", "Previous TX on this channel   ") + txSummary;

                string response = "";
                // One END line can carry several codes, and each adds its own 7F service/code
                // segment.
                foreach (Match nrc in Nrc.Matches(line))
                    response += (nrc.Groups[1].Value == "PENDING"
                                     ? Lang.T("Ожидание", "Pending")
                                     : Lang.T("Отказ ЭБУ", "ECU rejection")) + "   7F " +
                                nrc.Groups[2].Value + " " + nrc.Groups[3].Value + "   " +
                                nrc.Groups[4].Value + "  ";
                if (status.Groups[1].Value != "0")
                    response += status.Groups[2].Value + "   " + status.Groups[3].Value + "   " +
                                Field(line, "count");
                // Calls with no codes and rc 0 produce no entry.
                if (response == "")
                    continue;

                string timing = Field(line, "elapsed_ms") + Lang.T(" мс", " ms");
                string driverMs = Field(line, "driver_ms");
                if (driverMs != "")
                    timing += Lang.T("   •   Клиент · ", "   •   Client · ") + driverMs + Lang.T(" мс", " ms");
                string result = details + "   •   " + timing + Environment.NewLine + response.Trim();
                if (!string.IsNullOrEmpty(txSummary))
                    result += Environment.NewLine + txSummary;
                results.Enqueue(result);
                events++;
                // The queue keeps only the newest 60 entries, but events counts every reported
                // call.
                if (results.Count > 60)
                    results.Dequeue();
                // Latest id and time come only from reported events, not from every line.
                lastId = id;
                lastTime = time;
            }
        }

        StringBuilder text = new StringBuilder();
        text.AppendLine(Lang.T("Последний подтверждённый TX   ", "Last confirmed TX   ") +
                        (lastHeader == "" ? Lang.T("нет данных", "no data") : lastHeader));
        text.AppendLine(events == 0
            ? Lang.T("Кодов отказа и ожидания в журнале нет.", "No negative or pending response codes in the log.")
            : Lang.T("Событий в файле   ", "Events in file   ") + events +
              Lang.T("     Последнее   ", "     Latest   ") + lastTime + "  " + lastId);
        text.AppendLine();
        string[] output = results.ToArray();
        // The queue is read backwards so the newest entry prints first.
        for (int i = output.Length - 1; i >= 0; i--)
            text.AppendLine(output[i] + Environment.NewLine);
        return text.ToString();
    }

    public static void Show(Shell owner, string path)
    {
        Form window = new Form();
        window.StartPosition = FormStartPosition.CenterParent;
        window.ClientSize = new Size(838, 486);
        window.MinimumSize = new Size(600, 350);
        window.Font = new Font("Segoe UI", 10f);
        Label notice = new Label();
        notice.Dock = DockStyle.Top;
        notice.Padding = new Padding(12, 9, 12, 4);
        TextBox box = new TextBox();
        box.Multiline = true;
        box.ReadOnly = true;
        box.WordWrap = false;
        box.Font = new Font("Consolas", 10f);
        box.ScrollBars = ScrollBars.Both;
        box.BackColor = Color.White;
        box.Dock = DockStyle.Fill;
        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Bottom;
        buttons.Height = 50;
        buttons.Padding = new Padding(8, 4, 0, 4);
        Button reload = new Button();
        reload.AutoSize = true;
        EventHandler refresh = delegate {
            try
            {
                box.Text = Read(path);
                // The caret goes to the start so the newest entries at the top are in view. Read
                // errors are shown in the box instead of being thrown.
                box.SelectionStart = 0;
                box.SelectionLength = 0;
                box.ScrollToCaret();
            }
            catch (Exception ex)
            {
                box.Text = Lang.T("Не удалось прочитать журнал. ", "Could not read the log. ") + ex.Message;
            }
        };
        reload.Click += refresh;
        buttons.Controls.Add(reload);
        // Docking works from the last-added control back, so buttons and notice take their edges
        // first and the Fill box gets the rest.
        window.Controls.Add(box);
        window.Controls.Add(notice);
        window.Controls.Add(buttons);
        Action resizeNotice = delegate {
            // Sizes the notice to its wrapped height at the current width, so both lines stay
            // visible.
            notice.Height = notice.GetPreferredSize(new Size(window.ClientSize.Width, 0)).Height;
        };
        // Reloads after setting texts because Read's own labels depend on the language. Its first
        // call also loads the log.
        Action localize = delegate {
            window.Text = Lang.T("Сводка J2534   •   ", "J2534 summary   •   ") + Path.GetFileName(path);
            notice.Text = Lang.T("Последние 60 событий, новые сверху. Время местное. Предыдущий TX показан для сравнения.\r\nТайм-аут чтения или ожидание ответа сами по себе не доказывают сбой PCMflash.",
                                 "Last 60 events, newest first. Times are local. Previous TX shown for comparison.\r\nA read timeout or pending response alone does not indicate a PCMflash failure.");
            reload.Text = Lang.T("Обновить", "Refresh");
            resizeNotice();
            refresh(null, EventArgs.Empty);
        };
        window.ClientSizeChanged += delegate { resizeNotice(); };
        owner.LanguageChanged += localize;
        // Unsubscribing on dispose stops the owner from calling into a closed window.
        window.Disposed += delegate { owner.LanguageChanged -= localize; };
        localize();
        window.Show(owner);
    }
}
