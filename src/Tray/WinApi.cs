using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ModelDownloader.Tray;

/// <summary>
/// Various methods we use from the Windows API
/// </summary>
static class WinApi
{
    /// <summary>
    /// ExactSpelling with the W name binds the wide-character export directly.
    /// </summary>
    [DllImport("shell32.Dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "Shell_NotifyIconW")]
    public static extern bool Shell_NotifyIconW(NotifyCommand cmd, [In] ref NotifyIconData data);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetCursorPos(out PointInt point);


    const uint MF_STRING = 0x00;
    const uint TPM_RIGHTBUTTON = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool AppendMenuW(
        IntPtr hMenu,
        uint uFlags,
        uint uIDNewItem,
        [MarshalAs(UnmanagedType.LPWStr)]
        string lpNewItem);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);


    [DllImport("user32.dll")]
    static extern bool DestroyMenu(nint hMenu);


    [DllImport("user32.dll", SetLastError = true)]
    static extern bool TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hWnd, nint lpRect);


    /// <summary>
    /// Create a new popup menu and track on-screen.
    /// Displays 2 items, Open and Exit.
    /// </summary>
    public static void showMenu(nint hWnd)
    {
        // Need cursor position
        if (!GetCursorPos(out PointInt ptCursor))
            fail();

        // The menu is destroyed when the struct is disposed
        using MenuHandle menu = new();

        if (!AppendMenuW(menu, MF_STRING, 1001, "Open"))
            fail();

        if (!AppendMenuW(menu, MF_STRING, 1002, "Exit"))
            fail();

        // The window is brought to the foreground before tracking so the menu closes when the user
        // clicks elsewhere.
        SetForegroundWindow(hWnd);

        // Without TPM_RETURNCMD the chosen item is posted to hWnd as WM_COMMAND, so the window's
        // handler must recognise 1001 and 1002.
        if (!TrackPopupMenu(menu, TPM_RIGHTBUTTON, ptCursor.x, ptCursor.y, nReserved: 0, hWnd, IntPtr.Zero))
            fail();
    }



    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);


    /// <summary>
    /// Show or hide a (top-level) window
    /// </summary>
    public static void showWindow(nint hWnd, bool restore)
    {
        // 9 = SW_RESTORE, 0 = SW_HIDE
        int cmdShow = restore ? 9 : 0;

        // The result is ignored; ShowWindow reports the previous visibility, not success.
        ShowWindow(hWnd, cmdShow);
    }


    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int RegisterWindowMessageW(string lpString);


    [DllImport("user32.dll")]
    static extern bool PostMessageW(nint hWnd, int msg, nint wParam, nint lParam);


    /// <summary>
    /// Post a message to every top-level window
    /// </summary>
    public static void broadcast(int msg)
    {
        // 0xFFFF = HWND_BROADCAST; the result is ignored, as a window that can't take it is skipped.
        PostMessageW(0xFFFF, msg, 0, 0);
    }


    [DllImport("user32.dll")]
    static extern nint LoadIconW(nint hInstance, nint lpIconName);


    /// <summary>
    /// The system's application icon, IDI_APPLICATION
    /// </summary>
    public static nint applicationIcon() => LoadIconW(0, 32512);


    /// <summary>
    /// Get the mouse cursor position
    /// </summary>
    public static PointInt? getCursorPos()
    {
        // Returns null on failure rather than throwing through fail.
        if (GetCursorPos(out PointInt pos))
            return pos;

        return null;
    }


    /// <summary>
    /// Helper for the Show*Menu methods
    /// </summary>
    ref struct MenuHandle
    {
        /// <summary>
        /// Zero means no menu is owned, either before creation or after Dispose.
        /// </summary>
        nint hMenu;

        /// <summary>
        /// Only reached through new(); a default MenuHandle skips this and holds zero, which
        /// Dispose ignores.
        /// </summary>
        public MenuHandle()
        {
            hMenu = CreatePopupMenu();
            if (hMenu == 0)
                fail();
        }

        /// <summary>
        /// Zeroing the handle makes repeated Dispose calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (hMenu != 0)
            {
                DestroyMenu(hMenu);
                hMenu = 0;
            }
        }

        /// <summary>
        /// Lets the handle go straight to the P/Invoke parameters.
        /// </summary>
        public static implicit operator nint(MenuHandle handle)
        {
            return handle.hMenu;
        }
    }


    /// <summary>
    /// Get the last error from the OS, and throw.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void fail()
    {
        // Reads the last Win32 error, so it must run right after the failing call, before any
        // other call can overwrite it.
        MarshalEx.throwLastWin32();
    }
}
