/*
 * Runs a CorelDRAW text workbench. A session holds either text captured from the document or an
 * image read by OCR, and keeps a list of correction entries that can be edited, corrected in
 * batches, restyled, merged and split. Every change to entries first stores a deep snapshot in a
 * history capped at 40. Capturing new text, setting an image, recognizing, or generating back into
 * a text document clears that history. A separate static routine merges or splits selected
 * artistic text on duplicates inside one undoable command group, and two small dialogs ask for
 * confirmation or show a notice.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using Microsoft.Web.WebView2.Core;
using Corel.Interop.VGCore;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;
using Window = System.Windows.Window;
using Style = System.Windows.Style;
using ParametricDieline;
using Base64Func = System.Func<byte[], string>;
namespace CdrSpotOutline {
/// <summary>
/// Modal confirmation dialog. The cancel button is both IsDefault and IsCancel, and it takes
/// keyboard focus on load, so Enter and Escape both give DialogResult false. Only clicking the
/// action button returns true.
/// </summary>
internal sealed class TextCorrectionConfirmWindow:Window{
internal TextCorrectionConfirmWindow(string title,string message,string action){Title=title;Width=420;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;TextCorrectionVisuals.Configure(this);AutomationProperties.SetAutomationId(this,"CorrectionConfirmDialog");
    var panel=new StackPanel{Margin=new Thickness(20,16,20,20)};panel.Children.Add(new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,LineHeight=23,Margin=new Thickness(0,0,0,20)});
    var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};var cancel=new Button{Content="继续编辑",IsCancel=true,IsDefault=true,MinWidth=92,Margin=new Thickness(0,0,8,0)};var ok=new Button{Content=action,MinWidth=92,Style=(Style)Resources["PrimaryButton"]};
    AutomationProperties.SetAutomationId(cancel,"CorrectionConfirmCancel");AutomationProperties.SetAutomationId(ok,"CorrectionConfirmAccept");cancel.Click+=delegate{DialogResult=false;};ok.Click+=delegate{DialogResult=true;};buttons.Children.Add(cancel);buttons.Children.Add(ok);panel.Children.Add(buttons);TextCorrectionVisuals.Shell(this,panel);Loaded+=delegate{Keyboard.Focus(cancel);};
}}

/// <summary>
/// Merges several artistic text shapes into one, or breaks one apart, working on duplicates so the
/// originals stay unless the generation settings ask for them to be deleted.
/// </summary>
public static class TextWorkbenchNative{
    public static string Arrange(object application,bool merge){using(DocumentOperation.Enter()){
        var app=application as Corel.Interop.VGCore.Application;
        if(app==null || app.Documents.Count==0)throw new InvalidOperationException("请先在 CDR 中打开文档并选中文字。");
        var sel=app.ActiveSelectionRange;var selected=sel.Cast<Shape>().ToArray();
        // Merging needs at least two shapes and splitting needs at least one. Every selected shape
        // must be unlocked artistic text on an editable layer, otherwise nothing is changed.
        if(selected.Length<(merge?2:1))throw new InvalidOperationException(merge?"请在 CDR 中选中至少两个文字对象。":"请在 CDR 中选中要拆分的文字对象。");
        if(selected.Any(s=>s.Type!=cdrShapeType.cdrTextShape || s.Locked || !s.Layer.Editable || !s.Text.IsArtisticText))throw new InvalidOperationException("请选择可编辑的美术字。段落文字请先在 CDR 中转换为美术字。");
        var doc=app.ActiveDocument;var settings=TextGenerationSettings.Load();double size=0;if(merge){foreach(Shape s in selected){var range=s.Text.Story;double d=range.Size;if(d<.001)foreach(TextRange r in range.EnumRanges(cdrTextPropertySet.cdrTextPropertyAll))d=Math.Max(d,r.Size);size=Math.Max(size,d);}}
        bool copied=false;Exception error=null;
        // Grouping the commands lets one Ctrl+Z undo the duplicate, the combine or break apart,
        // and the deletions together.
        doc.BeginCommandGroup(merge?"合并文字":"拆分文字");
        try{
            // Records whether a duplicate exists, because only then is there something for the
            // rollback in finally to undo.
            var duplicate=sel.Duplicate(0,0);copied=duplicate.Count>0;
            if(merge){var combined=duplicate.Combine();combined.Text.Story.Size=(float)Math.Ceiling(size);combined.CreateSelection();}
            else{var arranged=app.CreateShapeRange();foreach(Shape s in duplicate)arranged.AddRange(s.BreakApartEx());arranged.CreateSelection();}
            // Originals are deleted only after the new shapes were created and selected, so a
            // failure earlier leaves them in place.
            if(merge?settings.DeleteAfterMerge:settings.DeleteAfterSplit)foreach(Shape s in selected)s.Delete();
        }catch(Exception e){error=e;}
        finally{doc.EndCommandGroup();if(error!=null && copied)doc.Undo(1);}
        if(error!=null)throw new InvalidOperationException("文字整理未完成："+error.Message,error);
        return (merge?"已在 CDR 中合并文字。":"已按 CDR 原生规则拆分文字。")+"可按 Ctrl+Z 撤销。";
    }}}
/// <summary>
/// Single-button notice dialog. The OK button is both default and cancel, so Enter or Escape also
/// closes it.
/// </summary>
internal sealed class TextWorkbenchNoticeWindow:Window{internal TextWorkbenchNoticeWindow(string message){Title="上下文纠错";Width=360;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;TextCorrectionVisuals.Configure(this);var panel=new StackPanel{Margin=new Thickness(20,16,20,20)};panel.Children.Add(new TextBlock{Text=message,FontSize=16,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,20)});var ok=new Button{Content="确定",IsDefault=true,IsCancel=true,MinWidth=80,HorizontalAlignment=HorizontalAlignment.Right,Style=(Style)Resources["PrimaryButton"]};ok.Click+=delegate{DialogResult=true;};panel.Children.Add(ok);TextCorrectionVisuals.Shell(this,panel);}} 
public sealed class TextWorkbenchSession:IDisposable{
    public const string Version="3.6.12";
    private readonly object application;
    private TextCorrectionHost textHost;
    private readonly ImageTextHost imageHost;
    private readonly ImageOcrEngine engine;
    /// <summary>
    /// Builds a fresh client from saved settings on each call. CorrectAsync disposes it after every
    /// batch.
    /// </summary>
    private Func<TextCorrectionClient> createCorrectionClient=delegate{var settings=TextCorrectionSettings.Load();return new TextCorrectionClient(settings,settings.ReadApiKey());};
    private LocalFontMatcher matcher;
    private ImageTextFontCatalog catalog;
    public readonly ImageTextFontLibrary FontLibrary=new ImageTextFontLibrary();
    /// <summary>
    /// Undo stack of deep entry snapshots. Remember drops the oldest once 40 are stored.
    /// </summary>
    private readonly List<List<TextCorrectionEntry>> history=new List<List<TextCorrectionEntry>>();
    public ImageTextSession Image{get;private set;}
    /// <summary>
    /// Entries belongs to the current text host, so swapping textHost in CaptureText also swaps the
    /// list.
    /// </summary>
    public List<TextCorrectionEntry> Entries {get{return textHost.Entries;}}
    public bool CanUndo {get{return history.Count>0;}}
    public TextWorkbenchSession(object application,string engineDirectory=null){this.application=application;textHost=new TextCorrectionHost(application);imageHost=new ImageTextHost(application);engine=new ImageOcrEngine(engineDirectory);}
    /// <summary>
    /// Disposes any previous image and rebuilds entries from the new image's blocks. Earlier undo
    /// states referred to other blocks, so history is cleared.
    /// </summary>
    public void SetImage(ImageTextSession image){if(Image!=null)Image.Dispose();Image=image;Entries.Clear();history.Clear();BindBlocks();}
    /// <summary>
    /// Captures into a new host before replacing the old one, so a failing Capture leaves the
    /// previous text and image untouched.
    /// </summary>
    public void CaptureText(){var host=new TextCorrectionHost(application);host.Capture();textHost=host;if(Image!=null)Image.Dispose();Image=null;history.Clear();} 
    public ImageTextSession CaptureImage(){return ImageTextSession.FromSelection(application);} 
    /// <summary>
    /// One entry per block, labelled from 1. Edits come from the difference between the recognized
    /// original and the block's current text, and excluded blocks are marked for review.
    /// </summary>
    private void BindBlocks(){Entries.Clear();Entries.AddRange(Image.Blocks.Select(delegate (ImageTextBlock b,int i){return new TextCorrectionEntry{ImageBlock=b,Original=b.Original,Edits=TextCorrectionDiff.Build(b.Original,b.Text),Label="段落 "+(i+1),Status=b.Included?"可编辑":"识别待复核"};}));}
    /// <summary>
    /// Requires Image to be set. OCR runs first; parsing, per-region rasterizing and block building
    /// then run on a worker thread. Ink bounds are made absolute, so a region at left 100 with ink
    /// starting 4 px in gets ink left 104.
    /// </summary>
    public async Task RecognizeAsync(CancellationToken token,IProgress<string> progress){
        var image=Image;string raw=await engine.RecognizeAsync(image.FilePath,token,progress);
        var result=await Task.Run(delegate{var regions=ImageTextSession.Parse(raw,image.Image.PixelWidth,image.Image.PixelHeight);foreach(var r in regions){token.ThrowIfCancellationRequested();var raster=LocalFontMatcher.Rasterize(image.Image,r.Bounds);r.ColorHex=raster.ColorHex;r.BackgroundHex=raster.BackgroundHex;r.InkBounds=new Rect(r.Bounds.Left+raster.InkLeft,r.Bounds.Top+raster.InkTop,raster.InkWidth,raster.InkHeight);}var blocks=ImageTextBlocks.Build(regions);return new{regions,blocks};},token);
        token.ThrowIfCancellationRequested();image.Regions=result.regions;image.Blocks=result.blocks;history.Clear();BindBlocks();
    }
    public async Task EditAsync(int index,string text,CancellationToken token){
        // The 12000-character limit is checked after normalization. Unchanged text returns early,
        // so no undo snapshot is taken.
        var entry=Entry(index);text=ImageTextBlock.Normalize(text);if(text.Length>12000)throw new ArgumentException("每段最多 12000 字符，请拆分后编辑。");
        if(text==entry.FinalText)return;
        // Remember is called only after the rebuild succeeds, so a cancelled edit leaves history
        // and entries as they were.
        var edits=await Task.Run(delegate{return TextCorrectionEvidence.Rebuild(entry.Original,text,entry.Edits);},token);token.ThrowIfCancellationRequested();Remember();entry.Edits=edits;if(entry.ImageBlock!=null)entry.ImageBlock.Text=text;entry.Status="已编辑";
    }
    public void Include(int index,bool included){var block=Block(index);Remember();block.Included=included;}
    public void Restore(int index){var entry=Entry(index);Remember();entry.Edits.Clear();if(entry.ImageBlock!=null)entry.ImageBlock.Text=entry.Original;entry.Status="已恢复原文";}
    /// <summary>
    /// Toggling one edit changes the final text, so the image block's text is recomputed from
    /// FinalText.
    /// </summary>
    public void Accept(int index,int editIndex,bool accepted){var entry=Entry(index);if(editIndex<0||editIndex>=entry.Edits.Count)throw new ArgumentException("请选择一处有效修改。");Remember();entry.Edits[editIndex].Accepted=accepted;if(entry.ImageBlock!=null)entry.ImageBlock.Text=entry.FinalText;}
    public async Task<int> CorrectAsync(CancellationToken token,IProgress<string> progress){
        // In text mode the captured originals are checked before anything is sent.
        if(Image==null)textHost.ValidateOriginals();
        // Text entries are always sent, while image entries go only when included. Each input is
        // the entry's final text with current accepted edits applied.
        var entries=Entries.Where(e=>e.ImageBlock==null || e.ImageBlock.Included).ToArray();if(entries.Length==0)throw new InvalidOperationException("请选择需要校对的文字。");var input=entries.Select(e=>e.FinalText).ToList();
        using(var client=createCorrectionClient()){
            var batch=await client.CorrectBatchAsync(input,token,progress);token.ThrowIfCancellationRequested();Remember();
            // batch[i] is read as the result for entries[i]. The corrections are applied to the
            // text that was sent, then merged with the existing edits as evidence against the
            // original.
            for(int i=0;i<entries.Length;i++){string corrected=TextCorrectionDiff.Apply(input[i],batch[i]);entries[i].Edits=TextCorrectionEvidence.Rebuild(entries[i].Original,corrected,entries[i].Edits,batch[i]);if(entries[i].ImageBlock!=null)entries[i].ImageBlock.Text=corrected;entries[i].Status="已校对";}
            // Returns the total number of corrections across the whole batch.
            return batch.Sum(c=>c.Count);
        }
    }
    /// <summary>
    /// Loads the catalog once and caches it. Returns family names without case-insensitive
    /// duplicates, sorted.
    /// </summary>
    public async Task<string[]> FontsAsync(CancellationToken token,IProgress<string> progress){if(catalog==null){var settings=await Task.Run(delegate{return FontLibrary.LoadSettings();},token);catalog=await FontLibrary.GetAsync(settings,false,token,progress);}return catalog.Faces.Select(f=>f.Family).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f=>f).ToArray();}
    /// <summary>
    /// Drops the matcher and catalog so the next FontsAsync or MatchAsync reloads them.
    /// </summary>
    public void InvalidateFonts(){if(matcher!=null)matcher.Dispose();matcher=null;catalog=null;}
    public async Task MatchAsync(int index,CancellationToken token,IProgress<string> progress){
        // The matcher is built lazily. With a custom-folder catalog, the candidate family names
        // come from a library load with default settings, while the catalog itself is still passed
        // in.
        var block=Block(index);await FontsAsync(token,progress);if(matcher==null){var source=catalog.CustomFolder?await FontLibrary.GetAsync(new ImageTextFontLibrarySettings(),false,token,progress):catalog;matcher=new LocalFontMatcher(source.Faces.Select(f=>f.Family),catalog);}
        // The status tells the user whether to pick from candidates or choose a font by hand.
        var candidates=await matcher.MatchParagraphAsync(Image,block.Lines,token,progress,block.Text);token.ThrowIfCancellationRequested();Remember();block.Style.FontCandidates=candidates;block.Style.FontStatus=candidates.Count>0?"请选择相似字体":"请手动选择字体";
    }
    /// <summary>
    /// Copies every font property of the chosen candidate. Incrementing StyleRevision marks the
    /// style as changed.
    /// </summary>
    public void Candidate(int index,int candidate){var block=Block(index);if(candidate<0||candidate>=block.Style.FontCandidates.Count)throw new ArgumentException("请选择有效字体候选。");var selected=block.Style.FontCandidates[candidate];Remember();block.Style.FontFamily=selected.Family;block.Style.FontSource=selected.FontSource;block.Style.FontPixels=selected.FontPixels;block.Style.WidthScale=selected.WidthScale;block.Style.Bold=selected.Bold;block.Style.Italic=selected.Italic;block.Style.StyleRevision++;}
    /// <summary>
    /// Validation runs before Remember, so rejected input adds no undo step. Changing font or size
    /// resets the width scale to 1. With a custom folder, the face whose bold and italic match is
    /// preferred for the font source. Width changes only the bounds width, keeping location and
    /// height, and source layout is turned off.
    /// </summary>
    public void Style(int index,TextWorkbenchStyle style){var block=Block(index);style.Validate();Remember();var region=block.Style;if(region.FontFamily!=style.Font||region.FontPixels!=style.Size)region.WidthScale=1;region.FontSource=catalog!=null&&catalog.CustomFolder?catalog.Faces.Where(f=>f.Family==style.Font).OrderByDescending(f=>f.Bold==style.Bold && f.Italic==style.Italic).FirstOrDefault()?.Source:null;region.FontFamily=style.Font;region.FontPixels=style.Size;region.ColorHex=style.Color;region.Bold=style.Bold;region.Italic=style.Italic;region.Vertical=style.Vertical;region.StyleRevision++;block.LineHeight=style.Leading;block.Angle=style.Angle;block.Bounds=new Rect(block.Bounds.Location,new Size(style.Width,block.Bounds.Height));block.CharacterSpacingPixels=style.Tracking;block.LabelGapPixels=style.LabelGap;block.UseSourceLayout=false;}
    /// <summary>
    /// Indices are de-duplicated and sorted, so {3,1,3} becomes [1,3] and counts as two blocks. The
    /// merged entry takes the position of the first block and starts with no edits, because its
    /// original is the merged text.
    /// </summary>
    public void Merge(int[] indices){var blocks=indices.Distinct().OrderBy(i=>i).Select(Block).ToList();if(blocks.Count<2)throw new ArgumentException("请选择至少两个段落。");var merged=ImageTextBlocks.Merge(blocks);Remember();int first=Image.Blocks.IndexOf(blocks[0]);var entry=new TextCorrectionEntry {ImageBlock=merged,Original=merged.Text,Label="合并段落",Status="已合并"};Entries.RemoveAll(e=>blocks.Contains(e.ImageBlock));Entries.Insert(first,entry);Image.Blocks=Entries.Select(e=>e.ImageBlock).ToList();}
    /// <summary>
    /// Replaces the entry at index with one new entry per piece, each starting from its piece's
    /// text. Image.Blocks is rebuilt to keep the same order as Entries.
    /// </summary>
    public void Split(int index,int offset){var pieces=ImageTextBlocks.Split(Block(index),offset);Remember();Entries.RemoveAt(index);Entries.InsertRange(index,pieces.Select(b=>new TextCorrectionEntry{ImageBlock=b,Original=b.Text,Label="拆分段落",Status="已拆分"}));Image.Blocks=Entries.Select(e=>e.ImageBlock).ToList();}
    /// <summary>
    /// In text mode, changes are written back to the document and history is cleared. In image
    /// mode, the output width must be 0.1–5000 mm.
    /// </summary>
    public string Generate(double width){if(Image==null){var applied=textHost.Apply(TextGenerationSettings.Load().DeleteAfterCorrection);history.Clear();return applied;}if(!Finite(width,.1,5000))throw new ArgumentException("输出宽度应在 0.1–5000 mm 之间。");Image.OutputWidthMm=width;return imageHost.Generate(Image);}
    /// <summary>
    /// For an image read from a document, the same document and page must be active. Source shapes
    /// are found again by StaticID, and an error is raised if none remain.
    /// </summary>
    public void Locate(int index){if(Image==null){textHost.Locate(Entry(index));return;}if(Image.Source!=null){var app=(Corel.Interop.VGCore.Application)application;if(!Image.Source.Document.Active || app.ActiveDocument.Index!=Image.Source.Document.Index || app.ActivePage.Index!=Image.Source.Page.Index)throw new InvalidOperationException("请回到读取图片时的 CDR 文档和页面。");var range=app.CreateShapeRange();foreach(Shape s in Image.Source.Page.Shapes.All())if(Image.Source.SourceIds.Contains(s.StaticID))range.Add(s);if(range.Count==0)throw new InvalidOperationException("来源对象已变化，请在 CDR 中重新选择并读取。");range.CreateSelection();}}
    public TextCorrectionEntry Entry(int index){if(index<0 || index>=Entries.Count)throw new ArgumentException("请选择有效文字段落。");return Entries[index];}
    private ImageTextBlock Block(int index){return Entry(index).ImageBlock??throw new InvalidOperationException("此操作适用于图片文字。");}
    /// <summary>
    /// Snapshots copy entries and edits and clone image blocks, so later changes do not alter
    /// stored states. Shape references are shared.
    /// </summary>
    private void Remember(){if(history.Count==40)history.RemoveAt(0);history.Add(Entries.Select(e=>new TextCorrectionEntry{Shape=e.Shape,Id=e.Id,Label=e.Label,Original=e.Original,Status=e.Status,OcrSource=e.OcrSource,ImageBlock=e.ImageBlock==null?null:e.ImageBlock.Clone(),Edits=e.Edits.Select(x=>new TextCorrectionEdit{Start=x.Start,Length=x.Length,Original=x.Original,Replacement=x.Replacement,Accepted=x.Accepted,Reason=x.Reason,Source=x.Source}).ToList()}).ToList());}
    /// <summary>
    /// Restores the newest snapshot and pops it. Image blocks are rebuilt from the restored entries
    /// so both lists agree.
    /// </summary>
    public void Undo(){if(!CanUndo)return;Entries.Clear();Entries.AddRange(history[history.Count-1]);history.RemoveAt(history.Count-1);if(Image!=null)Image.Blocks=Entries.Select(e=>e.ImageBlock).ToList();}
    /// <summary>
    /// Inclusive range check that rejects NaN. Infinities fail the bounds.
    /// </summary>
    internal static bool Finite(double value,double min,double max){return !double.IsNaN(value)&&value>=min&&value<=max;}
    public void Dispose(){engine.Dispose();if(matcher!=null)matcher.Dispose();if(Image!=null)Image.Dispose();}
}
public sealed class TextWorkbenchStyle{
    public string Font{get;set;}public double Size{get;set;}public double Width{get;set;}public double Leading{get;set;}public double Angle{get;set;}public double? Tracking{get;set;}public double? LabelGap{get;set;}
    public string Color{get;set;}public bool Bold{get;set;}public bool Italic{get;set;}public bool Vertical{get;set;}
    /// <summary>
    /// Checks size 4–500, width 1–50000, leading 4–2000, angle ±360, tracking ±500 and label gap
    /// 0–5000 when set, plus a #RRGGBB colour.
    /// </summary>
    internal void Validate(){if(string.IsNullOrWhiteSpace(Font)||Font.Length>250||!TextWorkbenchSession.Finite(Size,4,500)||!TextWorkbenchSession.Finite(Width,1,50000)||!TextWorkbenchSession.Finite(Leading,4,2000)||!TextWorkbenchSession.Finite(Angle,-360,360)||(Tracking!=null&&!TextWorkbenchSession.Finite(Tracking.Value,-500,500))||(LabelGap!=null&&!TextWorkbenchSession.Finite(LabelGap.Value,0,5000)) ||Color==null||!Regex.IsMatch(Color,"^#[0-9a-fA-F]{6}$"))throw new ArgumentException("请检查字体和排版参数。字号为 4–500 px，颜色为六位十六进制值。");}}
}
