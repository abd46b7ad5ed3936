using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Windows;

namespace ModelDownloader.Tray;

/// <summary>
/// This class allows a window to access WndProc messages without overriding WndProc.
/// </summary>
static class TrayMessageHandler
{
    /// <summary>
    /// The table holds each window weakly, so a window that is never unsubscribed can still be
    /// collected along with its Subscriber.
    /// </summary>
    static readonly ConditionalWeakTable<Window, Subscriber> subscribers = new();
    /// <summary>
    /// One delegate instance is used for every AddHook and RemoveHook, and the static field keeps
    /// it alive while any window is hooked.
    /// </summary>
    static readonly HwndSourceHook messageHandler = messageHandlerFunc;

    /// <summary>
    /// Must be called before any message sent to the window can call the window's tray callback.
    /// In practice, call it at or just after the call to the icon's Add method.
    /// </summary>
    public static void subscribe(Window window, iTrayMessageHandler handler)
    {
        // Only the first call for a window creates a Subscriber; later calls reuse it, and the
        // next line replaces its callback.
        var sub = subscribers.GetValue(window, wnd => new Subscriber(handler));
        sub.callback = handler;

        // Already hooked: the new callback takes effect without a second hook, and
        // sourceInitialised is not raised again.
        if (sub.hooked)
            return;

        // The handle is zero until the window's HWND exists, so hooking waits for
        // SourceInitialized.
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            // Removed first, so a second subscribe before the handle exists leaves one handler.
            window.SourceInitialized -= window_SourceInitialized;
            window.SourceInitialized += window_SourceInitialized;
        }
        else
        {
            sub.sourceInitialised = true;
            if (!sub.hooked)
            {
                HwndSource.FromHwnd(hwnd).AddHook(messageHandler);
                sub.hooked = true;
            }

            handler.sourceInitialised(hwnd);
        }
    }


    /// <summary>
    /// Should be called when the window closes, but if not called, the garbage collector will clean up anyway.
    /// </summary>
    public static bool unsubscribe(Window window)
    {
        if (!subscribers.TryGetValue(window, out Subscriber? sub))
            return false;

        // Removed before sourceClosed runs, so messages arriving during that callback find no
        // subscriber and are not forwarded.
        subscribers.Remove(window);

        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != IntPtr.Zero)
        {
            if (sub.sourceInitialised)
            {
                sub.sourceInitialised = false;
                sub.callback.sourceClosed();
            }

            if (sub.hooked)
            {
                HwndSource.FromHwnd(hwnd).RemoveHook(messageHandler);
                sub.hooked = false;
            }
        }
        else if (!sub.sourceInitialised)
            window.SourceInitialized -= window_SourceInitialized;

        return true;
    }


    static void window_SourceInitialized(object? sender, EventArgs e)
    {
        var window = (Window)sender!;
        // One-shot handler, detached first so it runs at most once per deferred subscribe.
        window.SourceInitialized -= window_SourceInitialized;

        // If the window was unsubscribed in the meantime, nothing is hooked.
        if (!subscribers.TryGetValue(window, out Subscriber? sub))
            return;
        sub.sourceInitialised = true;

        var hwnd = new WindowInteropHelper(window).Handle;
        HwndSource.FromHwnd(hwnd).AddHook(messageHandler);
        sub.hooked = true;

        sub.callback.sourceInitialised(hwnd);
    }


    static nint messageHandlerFunc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        nint? ret = handleMessage(hwnd, msg, wParam, lParam);
        // Null means no subscriber claimed the message, so WPF continues its own processing.
        if (ret is null)
        {
            handled = false;
            return IntPtr.Zero;
        }

        handled = true;
        return ret.Value;
    }


    /// <summary>
    /// Returns null when the hwnd has no HwndSource, its root visual is not a Window, or that
    /// window has no subscriber.
    /// </summary>
    internal static nint? handleMessage(nint hwnd, int msg, nint wParam, nint lParam)
    {
        HwndSource source = HwndSource.FromHwnd(hwnd);
        if (source == null)
            return null;

        if (source.RootVisual is not Window window)
            return null;

        if (!subscribers.TryGetValue(window, out Subscriber? sub))
            return null;

        return sub.callback.handleMessage(hwnd, msg, wParam, lParam);
    }


    /// <summary>
    /// Who is subscribed?  What we got to talk to
    /// </summary>
    private sealed class Subscriber
    {
        public iTrayMessageHandler callback;
        public bool sourceInitialised; // True if HwndSourceInitialised has been called
        public bool hooked;           // True if hooked

        public Subscriber(iTrayMessageHandler callback) => this.callback = callback;
    }
}
