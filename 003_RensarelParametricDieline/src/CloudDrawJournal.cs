/*
 * Keeps an on-disk JSON journal of cloud draw tasks, one file per account and task, so that their
 * outcomes can be reported and acknowledged later. Begin creates an entry in "drawing" status.
 * Finish records success or failure for an entry still drawing. Retry sends finished,
 * unacknowledged entries for the client's account and marks those the server confirms. A static
 * lock serializes journal access within the process, and every write goes through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Rensarel.ParametricDieline
{
    public sealed class CloudDrawJournal
    {
        /// <summary>
        /// Static, so every instance in the process shares this lock, even instances with different
        /// directories.
        /// </summary>
        private static readonly object Gate = new object();
        private static System.Web.Script.Serialization.JavaScriptSerializer Json
        { get { return new System.Web.Script.Serialization.JavaScriptSerializer() { MaxJsonLength = 1048576 }; } }
        private readonly string root;
        public CloudDrawJournal(string directory)
        { root = Path.GetFullPath(directory); }
        /// <summary>
        /// The same account and task always hash to the same file: 64 uppercase hex characters plus
        /// ".json".
        /// </summary>
        private string FileName(string account, string task)
        {
            using (var sha = SHA256.Create())
            {
                byte[] raw = Encoding.UTF8.GetBytes(account + ":" + task);
                return Path.Combine(root, BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "") + ".json");
            }
        }
        /// <summary>
        /// Throws if the field is absent. Retry reads errorCode only from entries that Finish has
        /// already written.
        /// </summary>
        private static string Text(Dictionary<string, object> entry, string name)
        { return Convert.ToString(entry[name]); }
        private static Dictionary<string, object> Read(string path)
        { return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(path)); }
        /// <summary>
        /// Writes the complete JSON to a uniquely named temporary file and flushes it to disk. It
        /// then replaces or moves that file onto the path, so the path holds either the old content
        /// or the new. The finally block removes the temporary file if the replace or move fails.
        /// </summary>
        private static void Save(string path, Dictionary<string, object> entry)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var temp = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(entry));
                    temp.Write(raw, 0, raw.Length);
                    temp.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        public void Begin(string account, string task, string request, int pieces)
        {
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(task) || pieces <= 0) throw new InvalidOperationException("云端任务结果不完整。");
            lock (Gate)
            {
                Directory.CreateDirectory(root);
                // Opening the lock file with FileShare.None makes another process that opens it at
                // the same moment fail, so two processes cannot both create an entry.
                using (new FileStream(Path.Combine(root, "journal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    string path = FileName(account, task);
                    // An entry in any status blocks a second Begin for the same task.
                    if (File.Exists(path)) throw new InvalidOperationException("此任务已进入绘制流程，请核对设计文档中的结果；重新生成请发起新任务。");
                    Save(path, new Dictionary<string, object> { { "accountKey", account }, { "taskId", task }, { "requestId", request }, { "pieceCount", pieces }, { "status", "drawing" }, { "acknowledged", false }, { "updated", DateTime.UtcNow.ToString("o") } });
                }
            }
        }
        public void Finish(string account, string task, bool succeeded, string errorCode = "draw_failed")
        {
            lock (Gate)
            {
                string path = FileName(account, task);
                var entry = Read(path);
                // Only drawing entries change, so a repeated Finish keeps the first outcome. Read
                // throws if Begin never created the file.
                if (Text(entry, "status") != "drawing") return;
                entry["status"] = succeeded ? "succeeded" : "failed";
                entry["errorCode"] = succeeded ? "" : errorCode;
                entry["updated"] = DateTime.UtcNow.ToString("o");
                Save(path, entry);
            }
        }
        public int Retry(CloudClient client, CancellationToken cancellation = default(CancellationToken))
        {
            if (!client.CloudRules || !Directory.Exists(root)) return 0;
            string account = client.AccountKey;
            if (account == "") return 0;
            // Takes a snapshot of the file names; each file is then read under the lock
            // separately.
            string[] files; lock (Gate) files = Directory.GetFiles(root, "*.json");
            int retried = 0, reported = 0;
            foreach (string file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    Dictionary<string, object> entry; lock (Gate) entry = Read(file);
                    if (Text(entry, "accountKey") != account || Convert.ToBoolean(entry["acknowledged"]) || Text(entry, "status") == "drawing") continue;
                    // Stops after 64 report attempts per call, whether those reports succeed or
                    // fail.
                    if (++reported > 64) break;
                    var result = client.ReportDraw(Text(entry, "taskId"), account, Text(entry, "status"), Convert.ToInt32(entry["pieceCount"]), Text(entry, "errorCode"), cancellation);
                    // Acknowledges only if the server returns ok and echoes back the same task,
                    // status and piece count.
                    if (!result.ContainsKey("ok") || !Convert.ToBoolean(result["ok"]) || Convert.ToString(result["taskId"]) != Text(entry, "taskId") || Convert.ToString(result["ack"]) != Text(entry, "status") || Convert.ToInt32(result["pieceCount"]) != Convert.ToInt32(entry["pieceCount"])) continue;
                    lock (Gate) { entry["acknowledged"] = true; Save(file, entry); }
                    retried++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
            }
            return retried;
        }
    }
}
