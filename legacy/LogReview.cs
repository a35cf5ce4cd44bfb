/*
 * Scans a J2534 PassThru call log line by line and builds a plain-text summary of failed calls and
 * of negative or pending ECU responses, each with the CAN request it relates to. Read pairs each
 * END line with its BEGIN by pid and call number and tracks the last accepted request per channel.
 * It keeps the 60 newest events and returns a header followed by those events, newest first. Show
 * wraps Read in a non-modal window whose refresh button reads the file again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class LogReview {
	/// <summary>
	/// Groups: pid, call number, BEGIN or END, API name, local time. Lines that do not match are
	/// skipped.
	/// </summary>
	private static readonly Regex Head = new Regex(
		@" pid=(\d+) tid=\d+ #(\d+) (BEGIN|END) (PassThru\w+) local=(\d\d:\d\d:\d\d\.\d{3}) ");
	/// <summary>
	/// Pulls the CAN ID and data bytes from the TX part of a BEGIN line.
	/// </summary>
	private static readonly Regex Tx = new Regex(
		@" \| TX [^|]*?CAN=([0-9A-F]{8})[^|]*? data=([A-F0-9 ]+)");
	/// <summary>
	/// One match per negative or pending response: kind, service byte, NRC byte and its name.
	/// </summary>
	private static readonly Regex Nrc = new Regex(
		@"(NEGATIVE|PENDING) service=0x([0-9A-F]{2}) NRC=0x([0-9A-F]{2}) (\w+)");
	/// <summary>
	/// Return code, its name and its source; a nonzero code is reported as a failure.
	/// </summary>
	private static readonly Regex Status = new Regex(
		@" rc=(-?\d+) (\w+) source=(\w+)");

	/// <summary>
	/// Returns the value after " key=" up to the next space, or empty if absent. For example,
	/// Field("a handle=7 x", "handle") gives "7", because adding key.Length + 2 skips the leading
	/// space and the equals sign.
	/// </summary>
	private static string Field(string line, string key) {
		int start = line.IndexOf(" " + key + "=", StringComparison.Ordinal);
		if (start < 0) return "";
		start += key.Length + 2;
		int end = line.IndexOf(' ', start);
		return end < 0 ? line.Substring(start) : line.Substring(start, end - start);
	}

	public static string Read(string path) {
		Dictionary<string, string> begins = new Dictionary<string, string>();
		Dictionary<string, string> channelTx = new Dictionary<string, string>();
		Queue<string> recent = new Queue<string>();
		string latestTx = "";
		string latestCall = "";
		string latestTime = "";
		int responseCount = 0;
		// Sharing ReadWrite and Delete lets the log be read while another process still has it
		// open for writing.
		using (FileStream stream = new FileStream(path, FileMode.Open,
			FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		using (StreamReader log = new StreamReader(stream, Encoding.ASCII)) {
			string line;
			while ((line = log.ReadLine()) != null) {
				Match head = Head.Match(line);
				if (!head.Success) continue;
				string pid = head.Groups[1].Value;
				string call = "#" + head.Groups[2].Value;
				string key = pid + call;
				if (head.Groups[3].Value == "BEGIN") {
					begins[key] = line;
					// A new engagement must not imply that a previous CAN ID
					// is currently communicating with this ECU.
					if (head.Groups[4].Value == "PassThruOpen") channelTx.Clear();
					continue;
				}
				string begin;
				// An END without a matching BEGIN is ignored; removing the pair keeps the
				// dictionary to open calls only.
				if (!begins.TryGetValue(key, out begin)) continue;
				begins.Remove(key);
				Match status = Status.Match(line);
				if (!status.Success) continue;
				string app = Field(begin, "app");
				// Channels are keyed by pid and handle, so equal handles in different processes
				// stay apart.
				string channelKey = pid + "." + Field(begin, "handle");
				string api = head.Groups[4].Value;
				string timestamp = head.Groups[5].Value;
				string item = timestamp + "  " + app + "  " + call + "  " + api;
				if (api == "PassThruIoctl") item += " " + Field(begin, "ioctl");
				// Disconnect forgets the channel before the lookup, so no earlier TX is attached
				// to it.
				if (api == "PassThruDisconnect") channelTx.Remove(channelKey);
				string previousTx;
				channelTx.TryGetValue(channelKey, out previousTx);
				Match tx = Tx.Match(begin);
				if (api == "PassThruWriteMsgs" && tx.Success) {
					string request = call + "  CAN " + tx.Groups[1].Value +
						"   " + tx.Groups[2].Value.Trim();
					// A write is remembered only with rc 0 and a count not starting with "0/",
					// e.g. 1/1 is kept and 0/1 is not; the event still shows its own request
					// either way.
					if (status.Groups[1].Value == "0" &&
						!Field(line, "count").StartsWith("0/", StringComparison.Ordinal)) {
						channelTx[channelKey] = request;
						latestTx = timestamp + "  " + app + "  " + request;
					}
					previousTx = "Запрос   " + request;
				} else if (previousTx != null) {
					previousTx = "Предыдущий TX на канале   " + previousTx;
				}

				string payload = "";
				foreach (Match nrc in Nrc.Matches(line)) {
					payload += (nrc.Groups[1].Value == "PENDING" ? "Ожидание" : "Отказ ЭБУ") +
						"   7F " + nrc.Groups[2].Value + " " + nrc.Groups[3].Value +
						"   " + nrc.Groups[4].Value + "  ";
				}
				if (status.Groups[1].Value != "0") {
					payload += status.Groups[2].Value + "   " +
						status.Groups[3].Value + "   " + Field(line, "count");
				}
				// Successful calls with no NRC produce no event.
				if (payload == "") continue;
				string elapsed = Field(line, "elapsed_ms") + " мс";
				if (Field(line, "driver_ms") != "")
					elapsed += "   •   Клиент · " + Field(line, "driver_ms") + " мс";
				string entry = item + "   •   " + elapsed + Environment.NewLine +
					payload.Trim();
				if (!string.IsNullOrEmpty(previousTx)) entry += Environment.NewLine + previousTx;
				recent.Enqueue(entry);
				responseCount++;
				// Keeps only the 60 newest entries, while responseCount still counts every event
				// in the file.
				if (recent.Count > 60) recent.Dequeue();
				latestCall = call;
				latestTime = timestamp;
			}
		}

		StringBuilder view = new StringBuilder();
		view.AppendLine("Последний подтверждённый TX   " +
			(latestTx == "" ? "нет данных" : latestTx));
		view.AppendLine(responseCount == 0 ? "Кодов отказа и ожидания в журнале нет." :
			"Событий в файле   " + responseCount + "     Последнее   " +
			latestTime + "  " + latestCall);
		view.AppendLine();
		// The queue holds oldest first, so the loop runs backwards to list the newest first.
		string[] entries = recent.ToArray();
		for (int index = entries.Length - 1; index >= 0; index--)
			view.AppendLine(entries[index] + Environment.NewLine);
		return view.ToString();
	}

	public static void Show(Form owner, string path) {
		Form review = new Form();
		review.Text = "Сводка J2534   •   " + Path.GetFileName(path);
		review.StartPosition = FormStartPosition.CenterParent;
		review.ClientSize = new Size(838, 486);
		review.MinimumSize = new Size(600, 350);
		review.Font = new Font("Segoe UI", 10F);
		Label note = new Label();
		note.Dock = DockStyle.Top;
		note.Height = 68;
		note.Padding = new Padding(12, 9, 12, 4);
		note.Text = "Последние 60 событий, новые сверху. Время местное. Предыдущий TX показан для сравнения." +
			Environment.NewLine + "Тайм-аут чтения или ожидание ответа сами по себе не доказывают сбой PCMflash.";
		TextBox box = new TextBox();
		box.Multiline = true;
		box.ReadOnly = true;
		box.WordWrap = false;
		box.Font = new Font("Consolas", 10F);
		box.ScrollBars = ScrollBars.Both;
		box.BackColor = Color.White;
		box.Dock = DockStyle.Fill;
		FlowLayoutPanel actions = new FlowLayoutPanel();
		actions.Dock = DockStyle.Bottom;
		actions.Height = 50;
		actions.Padding = new Padding(8, 4, 0, 4);
		Button refresh = new Button();
		refresh.Text = "Обновить";
		refresh.AutoSize = true;
		// Failures are caught and shown in the box; on success the caret returns to the top.
		EventHandler reload = delegate {
			try { box.Text = Read(path); box.SelectionStart = 0; box.SelectionLength = 0;
				box.ScrollToCaret(); }
			catch (Exception ex) { box.Text = "Не удалось прочитать журнал. " + ex.Message; }
		};
		refresh.Click += reload;
		actions.Controls.Add(refresh);
		review.Controls.Add(box);
		review.Controls.Add(note);
		review.Controls.Add(actions);
		// Fills the box once before the non-modal window is shown over its owner.
		reload(null, EventArgs.Empty);
		review.Show(owner);
	}
}
