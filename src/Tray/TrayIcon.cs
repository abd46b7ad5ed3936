using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace ModelDownloader.Tray;

/// <summary>
/// The window's icon in the notification area, with its menu and tooltip
/// </summary>
sealed class TrayIcon : iTrayMessageHandler, IDisposable
{
    /// <summary>
    /// WM_APP + 1, sent to the window on mouse input over the icon, the mouse message in lParam
    /// </summary>
    const int callbackMessage = 0x8001;
    const int WM_COMMAND = 0x0111;
    const int WM_LBUTTONUP = 0x0202;
    const int WM_RBUTTONUP = 0x0205;

    /// <summary>
    /// NIF_MESSAGE | NIF_ICON | NIF_TIP
    /// </summary>
    const int flags = 0x1 | 0x2 | 0x4;

    readonly Window window;
    NotifyIconData data;

    /// <summary>
    /// True while the icon is shown
    /// </summary>
    public bool added { get; private set; }

    /// <summary>
    /// The icon is added once the window's handle exists
    /// </summary>
    public TrayIcon(Window window)
    {
        this.window = window;
        data.cbSize = Marshal.SizeOf<NotifyIconData>();
        data.uID = 1;
        data.uFlags = flags;
        data.uCallbackMessage = callbackMessage;
        data.szTip = window.Title;
        TrayMessageHandler.subscribe(window, this);
    }

    public void sourceInitialised(nint hwnd)
    {
        data.hWnd = hwnd;
        data.hIcon = WinApi.applicationIcon();
        added = WinApi.Shell_NotifyIconW(NotifyCommand.Add, ref data);
    }

    public void sourceClosed()
    {
        if (added)
            WinApi.Shell_NotifyIconW(NotifyCommand.Delete, ref data);
        added = false;
    }

    public nint? handleMessage(nint hwnd, int msg, nint wParam, nint lParam)
    {
        if (msg == callbackMessage)
        {
            int mouse = (int)lParam & 0xFFFF;
            if (mouse == WM_LBUTTONUP)
                restore(hwnd);
            else if (mouse == WM_RBUTTONUP)
                WinApi.showMenu(hwnd);
            return 0;
        }

        if (msg == WM_COMMAND)
        {
            // The items of WinApi.showMenu
            switch ((int)wParam & 0xFFFF)
            {
            case 1001:
                restore(hwnd);
                return 0;
            case 1002:
                window.Close();
                return 0;
            }
            return null;
        }

        if (msg == Messages.restore)
        {
            restore(hwnd);
            return 0;
        }
        return null;
    }

    void restore(nint hwnd)
    {
        WinApi.showWindow(hwnd, true);
        window.Activate();
    }

    /// <summary>
    /// Hide the minimised window, leaving the icon
    /// </summary>
    public void hideWindow()
    {
        WinApi.showWindow(data.hWnd, false);
    }

    /// <summary>
    /// Called on any thread
    /// </summary>
    public void setTooltip(string status, string? extra)
    {
        data.szTip = extra == null ? status : status + ", " + extra;
        if (added)
            WinApi.Shell_NotifyIconW(NotifyCommand.Modify, ref data);
    }

    /// <summary>
    /// Unsubscribing calls sourceClosed, which deletes the icon
    /// </summary>
    public void Dispose()
    {
        TrayMessageHandler.unsubscribe(window);
    }
}
