using System.Runtime.InteropServices;

namespace AgentDockSetup
{
    /// <summary>
    /// The Windows shell's link object (CLSID_ShellLink), used through IShellLinkW and
    /// IPersistFile. A build made off Windows takes stubs/ShellLink.cs in its place.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink
    {
    }
}
