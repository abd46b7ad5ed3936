using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ModelDownloader.Tray;

/// <summary>
/// The dwMessage of Shell_NotifyIcon
/// </summary>
enum NotifyCommand : int
{
    Add = 0,
    Modify = 1,
    Delete = 2
}

/// <summary>
/// NOTIFYICONDATAW
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
struct NotifyIconData
{
    public int cbSize;
    public nint hWnd;
    public int uID;
    public int uFlags;
    public int uCallbackMessage;
    public nint hIcon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string szTip;
    public int dwState;
    public int dwStateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szInfo;
    public int uVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string szInfoTitle;
    public int dwInfoFlags;
    public Guid guidItem;
    public nint hBalloonIcon;
}

/// <summary>
/// POINT, in screen pixels
/// </summary>
struct PointInt
{
    public int x, y;
}

static class MarshalEx
{
    /// <summary>
    /// Throw the last Win32 error of the calling thread
    /// </summary>
    public static void throwLastWin32()
    {
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
