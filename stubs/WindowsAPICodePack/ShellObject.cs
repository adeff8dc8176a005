// Stand-in for the Windows API Code Pack's ShellObject, which is not served here: the one call the
// program makes, FromParsingName(path).Name, asks the Windows shell for an item's display name.
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.Shell;

public sealed class ShellObject : IDisposable
{
    private IShellItem? _item;

    private ShellObject(IShellItem item) => _item = item;

    /// <summary>Parses a file-system path or a "::{CLSID}" / "shell:" name into a shell item.</summary>
    public static ShellObject FromParsingName(string parsingName)
    {
        Guid iid = typeof(IShellItem).GUID;
        int hr = SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out IShellItem item);
        if (hr != 0) Marshal.ThrowExceptionForHR(hr);
        return new ShellObject(item);
    }

    /// <summary>The name Explorer shows for the item (SIGDN_NORMALDISPLAY).</summary>
    public string? Name
    {
        get
        {
            if (_item == null) return null;
            _item.GetDisplayName(SIGDN_NORMALDISPLAY, out IntPtr ptr);
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }
    }

    public void Dispose()
    {
        if (_item != null) Marshal.ReleaseComObject(_item);
        _item = null;
    }

    private const uint SIGDN_NORMALDISPLAY = 0;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid, out IShellItem ppv);

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out IntPtr ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }
}
