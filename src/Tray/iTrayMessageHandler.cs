namespace ModelDownloader.Tray;

/// <summary>
/// Receives the window messages of a window subscribed through <see cref="TrayMessageHandler"/>
/// </summary>
interface iTrayMessageHandler
{
    /// <summary>
    /// The window's handle exists and its messages are hooked
    /// </summary>
    void sourceInitialised(nint hwnd);

    /// <summary>
    /// The window is unsubscribed, no more messages come
    /// </summary>
    void sourceClosed();

    /// <summary>
    /// Return the message's result when handled, or null to let WPF handle it
    /// </summary>
    nint? handleMessage(nint hwnd, int msg, nint wParam, nint lParam);
}
