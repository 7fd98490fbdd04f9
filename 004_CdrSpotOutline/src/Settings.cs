/*
 * Persists outline settings as settings.xml in a per-user local data folder. Load returns defaults
 * when the file is absent and fills any missing element with its default, and both Load and Save
 * run Validate. Save writes a temporary file first and then moves or replaces it into place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace CdrSpotOutline {
public sealed class Settings {
 public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CdrSpotOutline");
 public string SpotName { get; set; } = "CutContour";
 public double WidthMm { get; set; } = 0.1;
 public bool RemoveFill { get; set; } = true;
 public bool Overprint { get; set; } = true;
 public string ColorCode { get; set; } = "M100";
 public void Validate() {
  // ColorCode is passed to OutlineColor.Find before the name checks, and its result is not used.
  OutlineColor.Find(ColorCode);
  if(string.IsNullOrWhiteSpace(SpotName)||SpotName!=SpotName.Trim()||SpotName.Length>80)throw new ArgumentException("专色名称须为 1–80 个字符，首尾不含空格。");
  // Throws XmlException for characters XML cannot hold, so Save can always write the name.
  System.Xml.XmlConvert.VerifyXmlChars(SpotName);
  foreach(char character in SpotName)if(char.IsControl(character))throw new ArgumentException("专色名称不能包含控制字符。");
  // The comparison ignores case, so "cmyk" is rejected too.
  foreach(string reserved in new[]{"CMYK","RGB","CMY","Lab","Gray","HSB","HLS","YIQ","BlackAndWhite"})if(string.Equals(SpotName,reserved,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("请使用具体刀线名称（例如 CutContour）；"+reserved+" 是颜色模型保留名称。");
  // NaN and infinity are checked explicitly because range comparisons against NaN are always
  // false.
  if(double.IsNaN(WidthMm)||double.IsInfinity(WidthMm)||WidthMm<0.001||WidthMm>10)throw new ArgumentException("轮廓宽度须在 0.001–10 毫米之间。");
 }
 /// <summary>
 /// A missing element casts to null and takes its default. Malformed numbers or booleans throw, and
 /// out-of-range stored values fail Validate with no fallback to defaults.
 /// </summary>
 public static Settings Load(){ var path=Path.Combine(DataDirectory,"settings.xml"); if(!File.Exists(path))return new Settings(); var e=XElement.Load(path); var s=new Settings{SpotName=(string)e.Element("SpotName")??"CutContour",WidthMm=(double?)e.Element("WidthMm")??0.1,RemoveFill=(bool?)e.Element("RemoveFill")??true,Overprint=(bool?)e.Element("Overprint")??true,ColorCode=(string)e.Element("ColorCode")??"M100"}; s.Validate(); return s; }
 /// <summary>
 /// "R" keeps WidthMm round-trippable. The temp name is unique per save, and finally removes it if
 /// writing or replacing fails, while a successful Replace or Move leaves nothing to delete.
 /// </summary>
 public void Save(){ Validate(); Directory.CreateDirectory(DataDirectory); string path=Path.Combine(DataDirectory,"settings.xml"),temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{ new XElement("Settings",new XElement("SpotName",SpotName),new XElement("WidthMm",WidthMm.ToString("R",CultureInfo.InvariantCulture)),new XElement("RemoveFill",RemoveFill),new XElement("Overprint",Overprint),new XElement("ColorCode",ColorCode)).Save(temp); if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path); } finally{ if(File.Exists(temp))File.Delete(temp);} }
}
}
