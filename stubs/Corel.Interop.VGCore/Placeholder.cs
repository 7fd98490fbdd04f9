// Stand-in for the host's interop assembly Corel.Interop.VGCore (see README); filled by its own issue.
namespace Corel.Interop.VGCore { }
