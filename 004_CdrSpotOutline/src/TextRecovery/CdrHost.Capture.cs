/*
 * Renders the current selection, or the shapes gathered for an artboard, page or document scope,
 * to a PNG for text recognition and remembers what was captured. Capture resolves overlay or
 * restore mode and checks that every item is visible, unlocked and on an editable layer. It then
 * copies the items into a temporary document, blackens them in restore mode, and exports the
 * padded frame at a computed scale. A Snapshot goes into the shared snapshots dictionary under the
 * mode's slot, and the caller gets the token, bounds and pixel size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CdrSpotOutline.TextRecovery {
internal sealed partial class CdrHost {
  private object Capture(dynamic doc, Dictionary<string, object> p) {
    dynamic page = doc.ActivePage;
    string mode = Json.Str(p, "mode");
    bool overlayMode = mode == "overlay";
    string slot = overlayMode ? "overlay" : "restore";
    // The slot is cleared before any check, so a capture that throws leaves no earlier snapshot in
    // that slot.
    snapshots.Remove(slot);
    string scope = Json.Str(p, "scope");
    int artboard = -1, artboardCount = 0; string artboardName = null; List<dynamic> items;
    if (scope == "artboard" || scope == "page" || scope == "document") {
      items = PageShapes(doc, p, overlayMode, out artboard, out artboardCount, out artboardName);
      if (items.Count == 0) return new Dictionary<string, object>{{"empty",true},{"artboard",artboard},{"artboards",artboardCount},{"name",artboardName},{"unit","页面"},{"mode",slot}};
      // Rebuilding the selection from the scoped shapes lets the code below read them through
      // SelectionRange, as it does for a hand-made selection.
      doc.ClearSelection(); items[0].CreateSelection(); for (int i = 1; i < items.Count; i++) items[i].AddToSelection();
    }
    dynamic selection = doc.SelectionRange;
    int count = (int)selection.Count;
    if (count == 0) throw new Exception("请用选择工具选中图片或转曲文字。");
    List<dynamic> all = new List<dynamic>();
    for (int i = 1; i <= count; i++) all.Add(selection.Item(i));
    // In auto mode, a selection made only of curves goes to restore, and one containing any bitmap
    // goes to overlay; anything else is refused.
    if (mode == "auto") {
      if (all.All(item => OnlyCurves(item))) overlayMode = false;
      else if (all.Any(item => HasBitmap(item))) overlayMode = true;
      else throw new Exception("请选择曲线文字或图片；可编辑文字可使用 AI 纠错。");
    }
    foreach (dynamic item in all) { if (!(bool)item.Visible || (bool)item.Locked || !(bool)item.Layer.Editable) throw new Exception("请先解锁所选对象及其图层，再生成文字。"); }
    List<Leaf> leaves = new List<Leaf>();
    // Restore mode needs at least one path leaf and refuses more than 12000.
    if (!overlayMode) { foreach (dynamic item in all) CollectPaths(item, leaves); if (leaves.Count == 0) throw new Exception("没有找到可见文字路径。"); if (leaves.Count > 12000) throw new Exception("选区路径过多，请分段识别。"); }
    string signature = overlayMode ? OverlaySignature(all) : Fingerprint(leaves, true);
    // The Box indexes are used as left, top, right, bottom, so top minus bottom gives a positive
    // height.
    double[] b = Box(selection); double width = b[2] - b[0], height = b[1] - b[3];
    if (width < 0.1 || height < 0.1 || width > 16000 || height > 16000) throw new Exception("选区尺寸无效或过大，请缩小选区。");
    double pad = 6;
    double[] frame = new[]{b[0] - pad, b[1] + pad, b[2] + pad, b[3] - pad};
    // Example: a 300 by 100 selection with a pad of 6 is 312 by 112. The long side gives 4500 /
    // 312 ≈ 14.42, which is under the restore cap of 30.
    double scale = Math.Min(overlayMode ? 5 : 30, 4500 / Math.Max(width + 2 * pad, height + 2 * pad));
    // This keeps the pixel area near or below 15.99 million. For 312 by 112 the limit is about
    // 21.4, so 14.42 stays, giving about 4500 by 1615 pixels at 1038 dpi.
    scale = Math.Min(scale, Math.Sqrt(15990000.0 / ((width + 2 * pad) * (height + 2 * pad))));
    string path = Json.Str(p, "path");
    if (string.IsNullOrEmpty(path) || !Directory.Exists(Path.GetDirectoryName(path))) throw new Exception("临时文件夹不可用。");
    int pxX = Math.Max(1, (int)Math.Round((width + 2 * pad) * scale)), pxY = Math.Max(1, (int)Math.Round((height + 2 * pad) * scale));
    int res = Math.Max(1, (int)Math.Round(72 * scale));
    dynamic app = App(); dynamic probe = null;
    bool optimization = app.Optimization, events = app.EventsEnabled;
    try {
      // Optimization is on and events are off only while exporting, and the finally block puts
      // back the values saved above.
      app.Optimization = true; app.EventsEnabled = false;
      Step("export:new-doc"); probe = selection.CreateDocumentFrom(true); probe.Unit = Config.UnitPoints;
      // Blackening every copied shape makes the exported text render in a single colour.
      if (!overlayMode) { dynamic black = app.CreateRGBColor(0, 0, 0); foreach (dynamic shape in probe.ActivePage.Shapes) Blacken(shape, black); }
      Step("export:png"); dynamic options = app.CreateStructExportOptions();
      options.SizeX = pxX; options.SizeY = pxY; options.ResolutionX = res; options.ResolutionY = res; options.AntiAliasingType = 1; options.ImageType = Config.RgbImageType;
      options.Transparent = false; options.Overwrite = true; options.MaintainAspect = false;
      options.ExportArea = app.CreateRect(frame[0], frame[3], frame[2] - frame[0], frame[1] - frame[3]);
      dynamic filter = probe.ExportEx(path, Config.PngFilter, 1, options, app.CreateStructPaletteOptions());
      filter.Finish();
    } finally {
      // Clearing Dirty lets the temporary document close without a save prompt, and the original
      // document is made active again.
      if (probe != null) try { probe.Dirty = false; probe.Close(); } catch {}
      try { doc.Activate(); } catch {}
      app.EventsEnabled = events;
      app.Optimization = optimization;
    }
    if (!File.Exists(path)) throw new Exception("CorelDRAW 未能导出识别图片。");
    // The token joins the UTC ticks with a random number, so a later call can match its request to
    // this snapshot.
    string token = DateTime.UtcNow.Ticks + "-" + new Random().Next(1000000);
    snapshots[slot] = new Snapshot { Doc = doc, Page = page, Items = all, Leaves = leaves, Frame = frame, Signature = signature, Token = token, Overlay = overlayMode };
    var result = new Dictionary<string, object>{{"token",token},{"bounds",frame},{"count",all.Count},{"path",path},{"mode",overlayMode?"overlay":"restore"},{"px",new { w = pxX, h = pxY }}};
    // Artboard fields are added only when a page-level scope set a non-negative artboard index.
    if (artboard >= 0) { result["artboard"]=artboard; result["artboards"]=artboardCount; result["name"]=artboardName; result["unit"]="页面"; }
    return result;
  }
}}
