// SKELETON (issue 6): replaced by the ComImport coclass.
namespace PelviMex.Core.Scanners
{
    public partial class StartupScanner
    {
        private class ShellLinkCoClass { }
    }
}
