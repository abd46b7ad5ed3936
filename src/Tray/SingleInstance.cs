using System.Threading;

namespace ModelDownloader.Tray;

/// <summary>
/// Tells whether this is the only running instance of the downloader
/// </summary>
static class SingleInstanceCheck
{
    /// <summary>
    /// Owned for the life of the process, so that later instances find it taken
    /// </summary>
    static readonly Mutex mutex;

    public static readonly bool isSingleInstance;

    static SingleInstanceCheck()
    {
        mutex = new Mutex(true, "ModelDownloader.SingleInstance", out isSingleInstance);
    }
}

/// <summary>
/// Window messages between instances of the downloader
/// </summary>
static class Messages
{
    /// <summary>
    /// Asks the running instance to restore its window
    /// </summary>
    public static readonly int restore = WinApi.RegisterWindowMessageW("ModelDownloader.Restore");

    /// <summary>
    /// Called by a second instance before it exits
    /// </summary>
    public static void postRestoreMessage() => WinApi.broadcast(restore);
}
