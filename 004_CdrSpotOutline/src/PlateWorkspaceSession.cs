/*
 * Holds the state of a plate-separation workspace session, split across partial class files:
 * document and tree snapshot tracking, preview and generation state, workbench flags and host
 * callbacks. Cancellation is cooperative. WorkbenchCancel only raises a flag, which CheckCancelled
 * turns into an OperationCanceledException at whatever checkpoints the running work reaches.
 * Progress stores every update in Generation and the status, but notifies the host at most about
 * once per 75 ms, except at amounts 5 and 95.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace CdrSpotOutline {
    internal sealed partial class PlateWorkspaceSession : IDisposable {
        private readonly PlateDocumentWatch watch = new PlateDocumentWatch();
        private readonly PlateObjectTree tree = new PlateObjectTree();
        internal readonly PlatePreviewResources PreviewResources = new PlatePreviewResources();
        internal readonly PlateGenerationState Generation = new PlateGenerationState();
        private readonly object app;
        internal string WorkbenchWriteMode {
            get;
            private set;
        } = "update";
        internal bool WorkbenchCanvas {
            get;
            private set;
        }
        internal bool WorkbenchRunning {
            get;
            private set;
        }
        internal Action WorkbenchChanged;
        internal Action WorkbenchProgressChanged;
        internal Action Pump;
        internal Action<bool> HostEnabled;
        private bool pinned;
        private bool cancelled;
        private bool error;
        private string sourceImage;
        private string plateImage;
        private int sourceWidth;
        private int sourceHeight;
        private int plateWidth;
        private int plateHeight;
        private PlateRaster raster;
        private PlateCaptureGuard guard;
        private PlateBitmapSelection picked;
        private PlateColorSample color;
        private PlatePreviewPicker picker;
        private string pickMode = "object";
        private string view = "original";
        private string renderer = "vector";
        private string status = "选择原稿对象后开始分版。";
        private string scope = "范围：当前选区全部对象";
        private string target = "白墨";
        private string timing = "";
        private string previewNote = "";
        private PlateSelectionKinds capturedKinds;
        private PlateSelectionKinds liveKinds;
        private List<double[]> markers = new List<double[]>();
        private int snapshotRevision = -1;
        private int snapshotCount = -1;
        private int treeRevision = -1;
        private int selectionRevision = -1;
        private int lastUndoRevision = -1;
        private string liveKey = "";
        private string pageLayout = "";
        private string treeLayout = "";
        private object document;
        private object inspectionPage;
        private object treeDocument;
        private object treePage;
        /// <summary>
        /// Each session instance gets new GUIDs in "N" format, which is 32 hex digits with no
        /// hyphens.
        /// </summary>
        private string documentToken = Guid.NewGuid().ToString("N");
        private string treeToken = Guid.NewGuid().ToString("N");
        private List<object> pages = new List<object>();
        private List<object> pageObjects = new List<object>();
        private Dictionary<int, object> layers = new Dictionary<int, object>();
        private Dictionary<string, string> overlayImages = new Dictionary<string, string>();
        private int[] overlayPages = new int[0];
        private object lastDocument;
        private long snapshotTick;
        private long progressTick;
        private int overlayWidth;
        private int overlayHeight;
        internal PlateWorkspaceSession(object application) {
            app = application;
        }
        /// <summary>
        /// The flag takes effect only when running code next calls CheckCancelled. An operation
        /// between checkpoints keeps going until then.
        /// </summary>
        internal void WorkbenchCancel() {
            cancelled = true;
        }
        /// <summary>
        /// Because failed defaults to false, any ordinary status update also clears an earlier
        /// error flag.
        /// </summary>
        private void SetStatus(string message, bool failed = false) {
            status = message;
            error = failed;
        }
        private void CheckCancelled() {
            if (cancelled) {
                throw new OperationCanceledException("已取消本次操作。");
            }
        }
        /// <summary>
        /// Progress and Message are written before the throttle check, so Generation stays current
        /// even when the notification is skipped.
        /// </summary>
        private void Progress(int amount, string message) {
            Generation.Progress = amount;
            Generation.Message = message;
            SetStatus(message);
            long now = Stopwatch.GetTimestamp();
            // Elapsed milliseconds are the tick difference times 1000 divided by
            // Stopwatch.Frequency. For example, 500,000 ticks at a frequency of 10,000,000 gives
            // 50 ms, which is under 75, so the call returns without notifying. Amounts 5 and 95
            // bypass the throttle entirely.
            if (amount != 5 && amount != 95 && (now - progressTick) * 1000 / Stopwatch.Frequency < 75) {
                return;
            }
            progressTick = now;
            // The delegate is copied to a local first, so it cannot become null between the null
            // check and the invocation.
            var changed = WorkbenchProgressChanged;
            if (changed != null) {
                changed();
            }
            // Pump runs after the change notification, so it acts on the already published
            // progress.
            var pump = Pump;
            if (pump != null) {
                pump();
            }
        }
    }
}
