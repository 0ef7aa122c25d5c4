/*
 * The COM ShellLink class that ResolveShortcutTarget creates to read a .lnk file. Its instance is
 * cast to IPersistFile to load the file and to the private IShellLinkW to read the target, so the
 * class itself declares no members.
 */
using System.Runtime.InteropServices;

namespace PelviMex.Core.Scanners
{
    public partial class StartupScanner
    {
        /// <summary>
        /// CLSID_ShellLink; new creates the shell's own COM object.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLinkCoClass
        {
        }
    }
}
