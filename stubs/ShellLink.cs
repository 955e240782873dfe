// Stand-in for the Windows shell's link object (CLSID_ShellLink), built off Windows in place of
// 002_AgentDockSetup/src/ShellLink.cs, since Mono has no COM. A managed class implementing
// IShellLinkW and IPersistFile: Save writes the link file as "key=value" lines (target, working
// folder, description, icon), and Load and GetPath read it back. It is not the Windows .lnk format.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace AgentDockSetup
{
    sealed class ShellLink : IShellLinkW, IPersistFile
    {
        string _target = "", _workDir = "", _description = "", _icon = "";

        /// <summary>
        /// pfd and fFlags are ignored here and the stored target is returned exactly as it was set,
        /// whereas the Windows link object fills the WIN32_FIND_DATA at pfd when one is given.
        /// </summary>
        public void GetPath(StringBuilder pszFile, int cch, IntPtr pfd, int fFlags)
        {
            pszFile.Length = 0;
            pszFile.Append(_target.Length < cch ? _target : _target.Substring(0, cch - 1));
        }
        public void SetPath(string pszFile) { _target = pszFile; }
        public void SetWorkingDirectory(string pszDir) { _workDir = pszDir; }
        public void SetDescription(string pszName) { _description = pszName; }
        public void SetIconLocation(string pszIconPath, int iIcon) { _icon = pszIconPath + "," + iIcon; }

        /// <summary>
        /// fRemember is ignored; in the Windows link object, true makes the saved file its current
        /// file.
        /// </summary>
        public void Save(string pszFileName, bool fRemember)
        {
            File.WriteAllLines(pszFileName, new[] {
                "Target=" + _target, "WorkingDirectory=" + _workDir, "Description=" + _description,
                "Icon=" + _icon });
        }

        public void Load(string pszFileName, int dwMode)
        {
            foreach (string line in File.ReadAllLines(pszFileName))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key == "Target") _target = value;
                else if (key == "WorkingDirectory") _workDir = value;
                else if (key == "Description") _description = value;
                else if (key == "Icon") _icon = value;
            }
        }

        // Members that Util never calls.
        public void GetIDList(out IntPtr ppidl) { throw new NotSupportedException(); }
        public void SetIDList(IntPtr pidl) { throw new NotSupportedException(); }
        public void GetDescription(StringBuilder pszName, int cch) { throw new NotSupportedException(); }
        public void GetWorkingDirectory(StringBuilder pszDir, int cch) { throw new NotSupportedException(); }
        public void GetArguments(StringBuilder pszArgs, int cch) { throw new NotSupportedException(); }
        public void SetArguments(string pszArgs) { throw new NotSupportedException(); }
        public void GetHotkey(out short pwHotkey) { throw new NotSupportedException(); }
        public void SetHotkey(short wHotkey) { throw new NotSupportedException(); }
        public void GetShowCmd(out int piShowCmd) { throw new NotSupportedException(); }
        public void SetShowCmd(int iShowCmd) { throw new NotSupportedException(); }
        public void GetIconLocation(StringBuilder pszIconPath, int cch, out int piIcon) { throw new NotSupportedException(); }
        public void SetRelativePath(string pszPathRel, int dwReserved) { throw new NotSupportedException(); }
        public void Resolve(IntPtr hwnd, int fFlags) { throw new NotSupportedException(); }
        public void GetClassID(out Guid pClassID) { throw new NotSupportedException(); }
        public void GetCurFile(out string ppszFileName) { throw new NotSupportedException(); }
        public int IsDirty() { throw new NotSupportedException(); }
        public void SaveCompleted(string pszFileName) { throw new NotSupportedException(); }
    }
}
