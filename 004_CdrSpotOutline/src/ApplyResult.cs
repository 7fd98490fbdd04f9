/*
 * Carries the converted and skipped counts with the spot name, and formats a status message that
 * mentions skips only when some occurred.
 */
using Corel.Interop.VGCore;

namespace CdrSpotOutline {
public sealed class ApplyResult { public int Converted { get; internal set; } public int Skipped { get; internal set; } public string SpotName { get; internal set; } public override string ToString()=>"已设置 "+Converted+" 条曲线为 "+SpotName+" 专色轮廓"+(Skipped>0?"；跳过 "+Skipped+" 个非曲线或锁定对象":"")+"。"; }
}
