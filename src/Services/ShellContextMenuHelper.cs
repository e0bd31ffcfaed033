/*
 * Shows the Windows shell's own context menu for a single path and runs the command the user
 * picks. ShowContextMenu turns the path into an item ID list and binds to its parent folder. It
 * asks that folder for the item's menu object, which fills a Win32 popup menu with command ids
 * starting at FirstCommand, and then shows the menu modally so the picked id comes back as a
 * return value. While the menu is open, a hook on the owner window's HwndSource passes owner-draw
 * and popup-init messages to IContextMenu2. The finally block releases the hook, the menu, the COM
 * objects and the ID list on every exit path.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace LanriVik.Services;

/// <summary>
/// Windows 资源管理器原生右键菜单：SHParseDisplayName → SHBindToParent → IShellFolder.GetUIObjectOf
/// → IContextMenu，菜单由 TrackPopupMenuEx 显示，选中的命令交给外壳执行。
/// Any failure throws, so the caller can fall back to its own menu.
/// </summary>
public static class ShellContextMenuHelper
{
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        // Only the slots up to GetUIObjectOf are declared; their order must follow the vtable.
        void ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            IntPtr pchEaten, out IntPtr ppidl, IntPtr pdwAttributes);
        /// <summary>
        /// These slots are never called here; they only hold their vtable positions so
        /// GetUIObjectOf lands on the right one.
        /// </summary>
        void EnumObjects(IntPtr hwnd, uint grfFlags, out IntPtr ppenumIDList);
        void BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        void BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
        void CreateViewObject(IntPtr hwndOwner, ref Guid riid, out IntPtr ppv);
        void GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref uint rgfInOut);
        /// <summary>
        /// ppv comes back as a plain IUnknown object, so the same instance can be cast to
        /// IContextMenu and also tested for IContextMenu2.
        /// </summary>
        void GetUIObjectOf(IntPtr hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
            ref Guid riid, IntPtr rgfReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        /// <summary>
        /// Kept as a raw HRESULT because on success its code field holds the number of command ids
        /// added, which Check lets pass.
        /// </summary>
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
    }

    /// <summary>
    /// Repeats the IContextMenu slots, since COM interfaces do not inherit in .NET interop.
    /// HandleMenuMsg fills owner-drawn submenus such as "Send to" and "Open with".
    /// </summary>
    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(UIntPtr idCmd, uint uType, IntPtr pReserved, IntPtr pszName, uint cchMax);
        [PreserveSig] int HandleMenuMsg(uint uMsg, IntPtr wParam, IntPtr lParam);
    }

    /// <summary>
    /// Field order and sizes follow the Win32 layout; cbSize tells the shell which size of the
    /// struct it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CMINVOKECOMMANDINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        /// <summary>
        /// A value small enough to fit in the low word is read as a command offset rather than a
        /// pointer to a verb string.
        /// </summary>
        public IntPtr lpVerb;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(IntPtr pidl, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellFolder ppv, out IntPtr ppidlLast);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

    private const uint CMF_NORMAL = 0x0;
    /// <summary>
    /// Makes TrackPopupMenuEx return the picked id instead of posting WM_COMMAND to the owner, and
    /// 0 when the menu is dismissed.
    /// </summary>
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint TPM_RIGHTBUTTON = 0x0002;
    private const int SW_SHOWNORMAL = 1;
    /// <summary>
    /// Starts at 1 because 0 is the return for a dismissed menu and could not be told apart from a
    /// real command.
    /// </summary>
    private const uint FirstCommand = 1;
    private const uint LastCommand = 0x7FFF;
    private const int WM_INITMENUPOPUP = 0x0117, WM_DRAWITEM = 0x002B, WM_MEASUREITEM = 0x002C;

    /// <summary>
    /// Shows the menu for one file or folder at screen point x,y (device pixels), owned by hwnd,
    /// and runs the command the user picks. Closing the menu without a pick is not a failure.
    /// </summary>
    public static void ShowContextMenu(string path, int x, int y, IntPtr hwnd)
    {
        // Declared outside the try so the finally block can release whatever was acquired before a
        // failure.
        IntPtr pidl = IntPtr.Zero, hMenu = IntPtr.Zero;
        IShellFolder? parent = null;
        object? menuObject = null;
        HwndSource? source = null;
        HwndSourceHook? hook = null;
        try
        {
            Check(SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out _));
            var iidShellFolder = typeof(IShellFolder).GUID;
            Check(SHBindToParent(pidl, ref iidShellFolder, out parent, out IntPtr childPidl));

            var iidContextMenu = typeof(IContextMenu).GUID;
            // cidl is 1 with a single parent-relative ID, so the menu covers just this one item.
            parent.GetUIObjectOf(hwnd, 1, new[] { childPidl }, ref iidContextMenu, IntPtr.Zero, out menuObject);
            var menu = (IContextMenu)menuObject;

            hMenu = CreatePopupMenu();
            if (hMenu == IntPtr.Zero) throw new InvalidOperationException("CreatePopupMenu failed");
            // The handler numbers its commands within FirstCommand..LastCommand; a pick that
            // returns 5 becomes offset 4 in lpVerb below.
            Check(menu.QueryContextMenu(hMenu, 0, FirstCommand, LastCommand, CMF_NORMAL));

            // 子菜单（发送到、打开方式）的绘制消息转给外壳处理
            if (menuObject is IContextMenu2 menu2 && (source = HwndSource.FromHwnd(hwnd)) != null)
            {
                // With handled set, WPF treats the message as consumed; if HandleMenuMsg fails,
                // handled stays false and the window processes the message itself.
                hook = (IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if ((msg is WM_INITMENUPOPUP or WM_DRAWITEM or WM_MEASUREITEM)
                        && menu2.HandleMenuMsg((uint)msg, wParam, lParam) == 0)
                        handled = true;
                    return IntPtr.Zero;
                };
                // Added before TrackPopupMenuEx, whose modal loop sends these messages to the
                // owner window while the menu is open.
                source.AddHook(hook);
            }

            uint cmd = TrackPopupMenuEx(hMenu, TPM_RETURNCMD | TPM_RIGHTBUTTON, x, y, hwnd, IntPtr.Zero);
            // Dismissing the menu returns 0, which is below FirstCommand, so nothing is invoked;
            // the finally block still cleans up.
            if (cmd < FirstCommand) return;

            // The verb is given as the command offset from FirstCommand.
            var info = new CMINVOKECOMMANDINFO
            {
                cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFO>(),
                hwnd = hwnd,
                lpVerb = (IntPtr)(cmd - FirstCommand),
                nShow = SW_SHOWNORMAL
            };
            Check(menu.InvokeCommand(ref info));
        }
        finally
        {
            // The hook goes first so that no menu message reaches menu2 after its COM object is
            // released below.
            if (hook != null) source?.RemoveHook(hook);
            if (hMenu != IntPtr.Zero) DestroyMenu(hMenu);
            // menu and menu2 are casts of this same object, so this one release covers them.
            if (menuObject != null) Marshal.ReleaseComObject(menuObject);
            if (parent != null) Marshal.ReleaseComObject(parent);
            // The child pidl from SHBindToParent points into this one and is not freed on its own.
            if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
        }
    }

    private static void Check(int hr)
    {
        // Only negative HRESULTs are failures; positive success codes, such as QueryContextMenu's
        // count, pass through.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }
}
