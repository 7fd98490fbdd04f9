namespace CdrSpotOutline
{
    public sealed partial class PlateBitmapSelection
    {
    }
}
