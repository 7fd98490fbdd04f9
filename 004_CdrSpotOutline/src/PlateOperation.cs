/*
 * Tracks one plate-generation run as a per-thread progress scope. Constructing an instance makes
 * it the thread's current operation. Static Stage, Object and Pulse calls made anywhere on that
 * thread then update its phase, percent and current object, check for cancellation and report
 * progress through the settings, while memory peaks are sampled along the way. At the end, Record
 * appends a JSON line with timings, outcome and object context to a rotating log. Dispose restores
 * the previously current operation, so nested instances must be disposed in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using ParametricDieline;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed class PlateOperation : IDisposable
    {
        /// <summary>
        /// Each thread has its own value, so static calls on a thread with no live operation return
        /// without doing anything.
        /// </summary>
        [ThreadStatic] private static PlateOperation current;
        /// <summary>
        /// Saved so Dispose can restore the outer scope, which makes nested operations behave like
        /// a stack.
        /// </summary>
        private readonly PlateOperation previous;
        private readonly PlateSettings settings;
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private string phase = "准备分版";
        private int percent = 5;
        private long lastPulse;
        private object currentObject;
        private readonly List<object> timings = new List<object>();
        private long phaseStarted;
        private readonly Process process = Process.GetCurrentProcess();
        private long peakWorkingSetBytes;
        private long peakManagedBytes;

        internal PlateOperation(PlateSettings value)
        {
            settings = value;
            previous = current;
            current = this;
            SampleMemory();
        }

        internal static void Stage(int percent, string phase)
        {
            if (current == null) return;
            // Closes the phase that is ending with its duration before switching to the new one;
            // BuildRecord closes the last phase.
            current.timings.Add(new { phase = current.phase, elapsedMs = current.watch.ElapsedMilliseconds - current.phaseStarted });
            current.phaseStarted = current.watch.ElapsedMilliseconds;
            current.percent = percent;
            current.phase = phase;
            Pulse(true);
        }

        internal static void Object(object value)
        {
            if (current == null) return;
            current.currentObject = value;
            Pulse();
        }

        internal static void Pulse(bool force = false)
        {
            var operation = current;
            if (operation == null) return;
            // Cancellation is checked on every call, before the throttle below, so even skipped
            // pulses can cancel the run.
            if (operation.settings.IsCancellationRequested != null && operation.settings.IsCancellationRequested())
                throw new OperationCanceledException("已取消本次生成，原稿和已有版保留。");
            var elapsed = operation.watch.ElapsedMilliseconds;
            // Unforced pulses within 75 ms of the last reported one stop here. For example, with
            // the last report at 100 ms, a call at 150 ms is skipped and a call at 180 ms reports.
            if (!force && elapsed - operation.lastPulse < 75) return;
            operation.lastPulse = elapsed;
            operation.SampleMemory();
            operation.settings.Checkpoint(operation.percent, operation.phase);
        }

        private void SampleMemory()
        {
            peakManagedBytes = Math.Max(peakManagedBytes, GC.GetTotalMemory(false));
            // Refresh is needed because Process caches WorkingSet64. Failures are ignored so that
            // sampling cannot interrupt the run.
            try { process.Refresh(); peakWorkingSetBytes = Math.Max(peakWorkingSetBytes, process.WorkingSet64); } catch { }
        }

        internal string BuildRecord(Exception error)
        {
            SampleMemory();
            var timings = new List<object>(this.timings) { new { phase = phase, elapsedMs = watch.ElapsedMilliseconds - phaseStarted } };
            var context = new List<string>();
            if (error != null && currentObject != null)
            {
                try
                {
                    // Members are resolved at runtime. Any failure keeps the entries collected so
                    // far and appends a context-unavailable marker.
                    dynamic item = currentObject;
                    context.Add("object:" + item.StaticID + "/type:" + item.Type);
                    dynamic group = item.ParentGroup;
                    // Stops once the list holds 32 entries, which bounds the walk up the groups.
                    while (group != null && context.Count < 32)
                    {
                        context.Add("group:" + group.StaticID);
                        group = group.ParentGroup;
                    }
                    context.Add("layer:" + item.Layer.Index);
                    context.Add("page:" + item.Page.Index);
                    // Reversed so the joined path reads page, layer, outer groups, then the
                    // object.
                    context.Reverse();
                }
                catch { context.Add("context-unavailable"); }
            }
            return new JavaScriptSerializer().Serialize(new {
                utc = DateTime.UtcNow.ToString("O"),
                version = typeof(PlateService).Assembly.GetName().Version.ToString(),
                outcome = error == null ? "succeeded" : error is OperationCanceledException ? "cancelled" : "failed",
                phase = phase,
                objectPath = string.Join("/", context),
                elapsedMs = watch.ElapsedMilliseconds,
                stages = timings,
                processId = process.Id,
                processName = process.ProcessName,
                peakWorkingSetBytes = peakWorkingSetBytes,
                peakManagedBytes = peakManagedBytes,
                error = error == null ? null : error.ToString()
            });
        }

        internal void Record(Exception error)
        {
            // All logging failures are swallowed, so recording never replaces the run's own
            // exception.
            try
            {
                var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CdrSpotOutline", "Diagnostics");
                System.IO.Directory.CreateDirectory(folder);
                var file = System.IO.Path.Combine(folder, "plate.log");
                // Past 4 MiB the log rotates: plate.3 is deleted, plate.2 becomes plate.3, plate.1
                // becomes plate.2, and the live file becomes plate.1. A new plate.log is then
                // started, and at most three archives are kept.
                if (System.IO.File.Exists(file) && new System.IO.FileInfo(file).Length > 4 * 1024 * 1024)
                {
                    var oldest = System.IO.Path.Combine(folder, "plate.3.log");
                    if (System.IO.File.Exists(oldest)) System.IO.File.Delete(oldest);
                    for (int number = 2; number >= 1; number--)
                    {
                        var source = System.IO.Path.Combine(folder, "plate." + number + ".log");
                        if (System.IO.File.Exists(source)) System.IO.File.Move(source, System.IO.Path.Combine(folder, "plate." + (number + 1) + ".log"));
                    }
                    System.IO.File.Move(file, System.IO.Path.Combine(folder, "plate.1.log"));
                }
                System.IO.File.AppendAllText(file, BuildRecord(error) + Environment.NewLine);
            }
            catch { }
        }

        public void Dispose()
        {
            // Current is per-thread, so this must run on the thread that created the instance.
            current = previous;
            process.Dispose();
        }
    }
}
