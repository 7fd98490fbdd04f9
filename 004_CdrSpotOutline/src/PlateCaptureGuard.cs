/*
 * Snapshots a page's source selection, the document unit and the page size, then listens to COM
 * events on the document so that relevant edits mark the snapshot stale. The constructor first
 * collects the static IDs of the selection and then binds handlers. Each handler increments
 * Revision. Events that touch a collected ID or the captured page, or that fail while being
 * inspected, set Stale. Validate throws if the active document, the unit or the page size no
 * longer match, or if Stale is set. Dispose detaches every handler that Bind recorded.
 */
using System;
using System.Runtime.InteropServices;

namespace CdrSpotOutline
{
    public sealed class PlateCaptureGuard : IDisposable
    {
        readonly dynamic document;
        readonly dynamic page;
        readonly double width;
        readonly double height;
        readonly int unit;
        /// <summary>
        /// Pairs of event id and delegate, kept so Dispose removes exactly the delegates that were
        /// combined.
        /// </summary>
        readonly System.Collections.Generic.List<Tuple<int, Delegate>> handlers = new System.Collections.Generic.List<Tuple<int, Delegate>>();
        /// <summary>
        /// Static IDs of every shape in the captured selection, including shapes reached through
        /// the recursion in Collect.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> sourceIds = new System.Collections.Generic.HashSet<int>();
        readonly Guid events = new Guid("b05800c6-9aa4-44fd-9547-4f91eb757ac4");

        public bool Stale { get; private set; }
        public int Revision { get; private set; }
        /// <summary>
        /// Only event 27 increments this counter, and it never sets Stale.
        /// </summary>
        public int SelectionRevision { get; private set; }

        public PlateCaptureGuard(PlateRaster source)
        {
            document = source.Document;
            page = source.Page;
            width = (double)page.SizeWidth;
            height = (double)page.SizeHeight;
            unit = (int)document.Unit;
            // IDs are collected before any handler is bound, so handlers always check against the
            // complete set.
            Collect(source.Selection);
            try
            {
                Bind(27, new Action(delegate { SelectionRevision++; }));
                Bind(6, new Action(delegate { Stale = true; Revision++; }));
                Bind(22, new Action<int>(delegate(int id)
                {
                    Revision++;
                    if (sourceIds.Contains(id)) Stale = true;
                }));
                Bind(13, new Action<object>(delegate(object layer) { Revision++; }));
                Bind(14, new Action<int>(delegate(int id) { Revision++; }));
                Bind(17, new Action<object>(delegate(object value) { Revision++; }));
                foreach (int id in new[] { 21, 23, 24, 25 })
                    Bind(id, new Action<object>(Changed));
                Bind(26, new Action<object, int>(delegate(object shape, int scope) { Changed(shape); }));
                Bind(20, new Action<object>(delegate(object eventPage) { Revision++; if (object.Equals(eventPage, page)) Stale = true; }));
                Bind(18, new Action<int>(delegate(int id)
                {
                    Revision++;
                    // A page Index below 1, or any failure reading it, is taken to mean the
                    // captured page is no longer usable.
                    try { if ((int)page.Index < 1) Stale = true; }
                    catch { Stale = true; }
                }));
                Bind(16, new Action<object>(delegate(object layer)
                {
                    Revision++;
                    try { if (object.Equals(((dynamic)layer).Page, page)) Stale = true; } catch { Stale = true; }
                }));
            }
            catch
            {
                // Removes any handlers already attached before the failure, so a half-built guard
                // leaves no subscriptions behind.
                Dispose();
                throw new InvalidOperationException("无法监听原稿变化，请重新打开分版窗口后读取选区。");
            }
        }
        void Collect(dynamic value)
        {
            int count = (int)value.Count;
            // The COM collection is indexed from 1 to Count, so an empty selection adds nothing.
            for (int i = 1; i <= count; i++)
            {
                dynamic shape = value.Item(i);
                sourceIds.Add((int)shape.StaticID);
                // Shapes whose Type is 7 and shapes with a PowerClip have their inner shapes
                // collected recursively.
                if ((int)shape.Type == 7) Collect(shape.Shapes);
                if (shape.PowerClip != null) Collect(shape.PowerClip.Shapes);
            }
        }
        void Bind(int id, Delegate callback)
        {
            // The delegate is recorded only after Combine succeeds, so Dispose never removes a
            // delegate that was not attached.
            ComEventsHelper.Combine(document, events, id, callback);
            handlers.Add(Tuple.Create(id, callback));
        }
        void Changed(object value)
        {
            Revision++;
            try
            {
                dynamic shape = value;
                // If the value lacks StaticID or Page, the catch below marks the snapshot stale.
                if (sourceIds.Contains((int)shape.StaticID) || object.Equals(shape.Page, page))
                Stale = true;
            }
            catch { Stale = true; }
        }
        public void Validate(object application)
        {
            dynamic app = application;
            // The check short-circuits, so ActiveDocument is not read when no documents are open.
            if ((int)app.Documents.Count == 0 || !object.Equals(app.ActiveDocument, document))
                throw new InvalidOperationException("当前文件已切换，请在本文件重新读取选区。");
            dynamic p = page;
            // Width and height are compared exactly as doubles against the values captured in the
            // constructor.
            if (Stale || (int)document.Unit != unit || (double)p.SizeWidth != width || (double)p.SizeHeight != height)
                throw new InvalidOperationException("原稿已变更，请重新读取选区后生成。");
        }
        public void Dispose()
        {
            // Errors from Remove are swallowed so that every handler is still attempted, and
            // clearing the list makes a second Dispose a no-op.
            foreach (Tuple<int, Delegate> item in handlers)
                try { ComEventsHelper.Remove(document, events, item.Item1, item.Item2); }
                catch { }
            handlers.Clear();
        }
    }
}
