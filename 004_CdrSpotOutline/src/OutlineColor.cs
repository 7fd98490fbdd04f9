/*
 * Holds a fixed set of outline colours, each with a code, label, 0/1 palette tint string, preview
 * hex and CMYK percentages; Find resolves a code to its colour.
 */
using System; using System.Collections.Generic;
namespace CdrSpotOutline {
 public sealed class OutlineColor {
  public string Code { get; private set; } public string Label { get; private set; } public string PaletteTints { get; private set; } public string PreviewHex { get; private set; }
  public int Cyan { get; private set; } public int Magenta { get; private set; } public int Yellow { get; private set; } public int Black { get; private set; }
  private OutlineColor(string code,string label,string tints,string preview,int c,int m,int y,int k){Code=code;Label=label;PaletteTints=tints;PreviewHex=preview;Cyan=c;Magenta=m;Yellow=y;Black=k;}
  /// <summary>
  /// "C100M100" builds a new instance on each call and is absent from All, so it resolves here but
  /// never appears in the list; an unknown code throws.
  /// </summary>
  public static OutlineColor Find(string code){ if(code=="C100M100") return new OutlineColor("C100M100","蓝","1,1,0,0","#0000FF",100,100,0,0); foreach(OutlineColor c in All) if(c.Code==code) return c; throw new ArgumentException("请选择有效的刀版颜色。"); }
  /// <summary>
  /// Each tint string is the CMYK percentages divided by 100, e.g. M100Y100 → "0,1,1,0".
  /// </summary>
  public static IReadOnlyList<OutlineColor> All { get; } = Array.AsReadOnly(new[]{ new OutlineColor("M100","M100 · 品红","0,1,0,0","#FF00FF",0,100,0,0), new OutlineColor("K100","K100 · 黑","0,0,0,1","#000000",0,0,0,100), new OutlineColor("C100","C100 · 青","1,0,0,0","#00FFFF",100,0,0,0), new OutlineColor("Y100","Y100 · 黄","0,0,1,0","#FFFF00",0,0,100,0), new OutlineColor("M100Y100","M100Y100 · 红","0,1,1,0","#FF0000",0,100,100,0)});
 }
}
