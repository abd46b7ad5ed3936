using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TorrentClient;
using ModelDownloader.Tray;
using System.Threading;

namespace ModelDownloader.ViewModels;

/// <summary>
/// The entire UI for the downloader, enough to create the window and run the app.
/// </summary>
/// <remarks>Function properties must be lowercase because XAML binding.</remarks>
public sealed class DownloaderViewModel : PropertyChangedBase, iDownloaderEvents
{
    /// <summary>
    /// Where we store our locally downloaded models
    /// </summary>
    public PreferencesVM preferences { get; }


    /// <summary>
    /// The underlying object that manages the torrent downloads
    /// </summary>
    public TorrentDownloader downloader { get; }


    /// <summary>
    /// The main array of models we support downloading
    /// </summary>
    public ModelItem[] models { get; }


    /// <summary>
    /// Subset of <see cref="models"/> that is shown in the list, we have all and filtered views
    /// </summary>
    public ModelItem[] itemsSource { get; private set; }


    /// <summary>
    /// Subset of <see cref="models"/> shown in the recommended view
    /// </summary>
    readonly ModelItem[] recommendedModels;


    /// <summary>
    /// True if we are showing the subset view, false for all
    /// </summary>
    bool showRecommanded = true;


    /// <summary>
    /// filterRecommended and filterAllModels are two views of one flag, and each setter notifies
    /// the other. Only a setter receiving true swaps itemsSource, so a false alone leaves the list
    /// as it was.
    /// </summary>
    public bool filterRecommended
    {
        get => showRecommanded;

        set
        {
            showRecommanded = value;
            notify(dispatcher, "filterAllModels");

            if (value)
            {
                itemsSource = recommendedModels;
                notify(dispatcher, "itemsSource");
            }
        }
    }


    public bool filterAllModels
    {
        get => !showRecommanded;

        set
        {
            showRecommanded = !value;
            notify(dispatcher, "filterRecommended");

            if (value)
            {
                itemsSource = models;
                notify(dispatcher, "itemsSource");
            }
        }
    }


    /// <summary>
    /// The obvious
    /// </summary>
    public TorrentClient.eDownloaderStatus status { get; private set; }


    /// <summary>
    /// The display strings for the status and the extra status bar info
    /// </summary>
    public string statusText => status.ToString();
    public string? statusExtra
    {
        get; private set;
    }



    internal Dispatcher dispatcher => downloader.dispatcher;


    /// <summary>
    /// Logs to disk
    /// </summary>
    readonly iLogWriterImpl logWriter;


    /// <summary>
    /// Used to find the models on disk.
    /// </summary>
    readonly ModelsList modelsList;


    /// <summary>
    /// The window when it is active
    /// </summary>
    Window window;


    /// <summary>
    /// Windows tray icon
    /// </summary>
    TrayIcon? trayIcon;



    /// <summary>
    /// Constructor called from the MainWindow constructor
    /// </summary>
    public DownloaderViewModel(Window owner, out bool anyLocalModels)
    {
        // Preferences come first because the log writer and downloader need its paths.
        preferences = new();
        logWriter = new LogWriter(preferences.localData);

        // Installed once the log writer exists, so crash handling can log.
        CrashDumpSetup.setupCrashDumpHandler(logWriter);

        modelsList = new(owner.Dispatcher, logWriter);
        downloader = new(owner.Dispatcher, preferences.localData, this, logWriter);
        window = owner;

        owner.Closed += window_Closed;
        owner.Closing += window_Closing;
        owner.StateChanged += window_StateChanged;

        // Each model's index becomes its id, matching the models[index] lookup used by the client
        // callbacks.
        ModelSource[] availableModels = Models.availableModels;
        models = new ModelItem[availableModels.Length];
        for (int i=0; i<availableModels.Length; ++i)
            models[i] = new ModelItem(this, availableModels[i], i);

        recommendedModels = models.Where(ModelFilters.recommended).ToArray();
        itemsSource = recommendedModels;

        // Without local models the tray icon is created now, otherwise handlePending creates it once they are verified.
        List<PendingAction>? findings = modelsList.findLocal(models, preferences.localModels);
        if (findings == null)
        {
            trayIcon = new(window);
            anyLocalModels = false;
            return;
        }

        // Async void: the constructor returns at its first await, and failures are logged and
        // shown from inside handlePending.
        handlePending(findings);

        anyLocalModels = true;
    }


    /// <summary>
    /// Window has been minimised, maybe hide to tray
    /// </summary>
    void window_StateChanged(object? sender, EventArgs e)
    {
        // Only hide to the tray when the tray icon has been added
        if (window.WindowState == WindowState.Minimized && trayIcon?.added == true)
        {
            trayIcon.hideWindow();
        }
    }


    /// <summary>
    /// Window about to close, shut down the torrent client first
    /// </summary>
    async void window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The tray icon is removed on the first Closing, even though the close is then postponed.
        trayIcon?.Dispose();
        trayIcon = null;

        // No client means nothing to shut down, so the window closes at once.
        if (!downloader.initialised)
        {
            e.Cancel = false;
            return;
        }

        // How many times have we been here?
        switch (shutdownStage)
        {
        // The first pass cancels the close and runs shutdown; the window.Close in finally raises
        // Closing again, which then finds Completed.
        case eShutdownStage.None:
            e.Cancel = true;    // Cancel and run shutdown procedures
            shutdownStage = eShutdownStage.Pending;
            break;
        case eShutdownStage.Pending:
            e.Cancel = true;    // Cancelling a cancellation, rare, ignore
            return;
        case eShutdownStage.Completed:
            e.Cancel = false;   // Shut down and finish
            return;
        }

        try
        {
            visContent = Visibility.Collapsed;
            visProgress = Visibility.Visible;
            progressText = "Shutting down, please wait";
            progressInfinite = true;
            progressValue = 0;
            notifyAll(dispatcher);

            // Shutdown runs on the thread pool and is capped at 2500 ms; after that the window
            // closes whether or not shutdownComplete has fired.
            Task shutdownTask = Task.Run(downloader.shutdown);

            await Task.WhenAny(shutdownTask, Task.Delay(2500));
            if (!shutdownTask.IsCompleted)
                Logger.warning(logWriter, "Shutdown request timeout, quitting anyway");
        }
        catch (Exception ex)
        {
            Logger.error(logWriter, ex, "window_Closing");
        }
        finally
        {
            // The stage is set before Close so the re-entrant Closing lets the window go, even
            // after an exception.
            shutdownStage = eShutdownStage.Completed;
            window.Close();
        }
    }

    void window_Closed(object? sender, EventArgs e)
    {
        logWriter.Dispose();
    }

    /// <summary>
    /// Phase 1 of startup if we found some models: asynchronous, off UI thread, hash local models
    /// </summary>
    async void handlePending(List<PendingAction> actions)
    {
        // Returns the total bytes still to hash; zero skips the verification screen.
        long totalBytes = modelsList.pendingVerification(actions);

        try
        {
            if (totalBytes > 0)     // Need to hash local models
                await verifyLocal(actions, totalBytes);

            trayIcon = new TrayIcon(window);

            updateTrayTooltip();

            // If there's nothing to do, we're done here (and we've never resumed downloader, so it's NOT listening)
            if (!actions.Any(pa => pa.action == ePendingAction.Download))
                return;

            // Resumes run one at a time, each awaiting its completion callback, so a failing
            // resume skips the rest and reaches the catch.
            await Task.Run(async () =>
            {
                status = eDownloaderStatus.Downloading;
                notify(dispatcher, "statusText");
                foreach (PendingAction pa in actions)    // We only do this once, when all this was found or verified
                {
                    if (pa.action == ePendingAction.Download)
                    {
                        pa.item.startProgress();
                        await downloader.resume(pa.item);
                    }
                }
            });

        }
        catch (Exception ex)
        {
            Logger.error(logWriter, ex, "handlePending");
            MessageBox.Show(window, ex.Message, "Operation failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    /// <summary>
    /// Properties used by the busy view
    /// </summary>
    public Visibility visContent { get; private set; }
    public Visibility visProgress { get; private set; } = Visibility.Collapsed;
    public double progressValue { get; private set; }
    public string progressText { get; private set; } = string.Empty;
    public bool progressInfinite { get; private set; }


    /// <summary>
    /// Verify local models asynchronously, the UI is taken over by busy progress (modal)
    /// </summary>
    async Task verifyLocal(List<PendingAction> actions, long totalBytes)
    {
        visContent = Visibility.Collapsed;
        visProgress = Visibility.Visible;
        progressValue = 0;
        progressText = "Verifying local models, please wait";
        progressInfinite = false;
        status = eDownloaderStatus.VerifyingLocal;

        notifyAll(dispatcher);

        try
        {
            // Created once and reused for every progress report.
            var pceaValue = new PropertyChangedEventArgs("progressValue");
            Action<double> verifyProgress = v =>
            {
                progressValue = v;
                notify(dispatcher, pceaValue);
            };

            await modelsList.verifyLocal(actions, totalBytes, verifyProgress);
        }
        finally
        {
            visContent = Visibility.Visible;
            visProgress = Visibility.Collapsed;
            progressValue = 0;
            progressText = string.Empty;
            status = eDownloaderStatus.Idle;

            notifyAll(dispatcher);
            saveModelsList();
        }
    }


    /// <summary>
    /// Called from multiple places, it writes the verified local models to the available models list
    /// </summary>
    void saveModelsList()
    {
        // Serialises writes from verification and from downloads finishing on the thread pool.
        lock (syncRoot)
        {
            var currentModels = new List<AvailableModel>();

            foreach (ModelItem mi in models)
            {
                // Only verified models are listed, each as its id and byte size.
                if (mi.status == eModelStatus.Verified)
                    currentModels.Add(new(mi.source.id, mi.source.bytes));
            }

            AvailableModels.write(preferences.localModels, currentModels);
        }

        // Broadcast after the lock is released.
        ModelsAvailable.broadcast();
    }
    readonly object syncRoot = new();


    /// <summary>
    /// Callbacks from the underlying TorrentDownloader, we are called on an arbitrary thread.
    /// </summary>
    ModelItem iDownloaderEvents.getItem(int index)
    {
        return models[index];
    }


    string iDownloaderEvents.localModels { get => preferences.localModels; }



    /// <summary>
    /// Callback for success, a model has been successfully downloaded to the local filesystem, but is it OK?
    /// </summary>
    async void iDownloaderEvents.modelDownloaded(ModelItem item, bool anyPending)
    {
        // The integrity check runs on the thread pool, so the client's callback returns without
        // waiting for it.
        ThreadPool.QueueUserWorkItem(obj =>
        {
            modelDownloaded(item, anyPending);
        });
    }


    void modelDownloaded(ModelItem item, bool anyPending)
    {
        try
        {
            // The expected file is the model id plus ".cgml" in the local models folder.
            string fileName = item.source.id + ".cgml";
            string localPath = Path.Combine(preferences.localModels, fileName);

            if (!modelsList.verifyLocal(item, localPath, progress: null))
            {
                Logger.error(logWriter, "The newly downloaded model {0} failed the integrity check", item.source.id);
                // A model that fails the check is not added to the saved list, but the status below is still reset.
            }
            else
            {
                saveModelsList();
                Logger.info(logWriter, "The newly downloaded model {0} is now available", item.source.id);
            }

            // Status drops to Idle only when no other download is pending.
            if (!anyPending)
            {
                status = eDownloaderStatus.Idle;
                statusExtra = null;
                notify(dispatcher, "statusText");
                notify(dispatcher, "statusExtra");
            }
        }
        catch (Exception ex)
        {
            Logger.error(logWriter, ex, "modelDownloaded");
        }
    }


    /// <summary>
    /// Callback for failure mid-download, we're asynchronous here, probably about to restart, but be aware of what that might mean.
    /// </summary>
    void iDownloaderEvents.downloadFailed(ModelItem item, bool anyPending)
    {
        updateStatus(anyPending ? eDownloaderStatus.Downloading : eDownloaderStatus.Idle);
    }


    /// <summary>
    /// Callback for can't even start the download, we need to display.
    /// </summary>
    void iDownloaderEvents.unableToStart(ModelItem item, string why, bool anyPending)
    {
        updateStatus(anyPending ? eDownloaderStatus.Downloading : eDownloaderStatus.Idle);
        string m = "Unable to start download of the model " + item.source + "\r\n" + why;
        // The client may call from its own thread, and a box owned by the window must be shown on the UI thread.
        dispatcher.BeginInvoke(() => MessageBox.Show(window, m, "Unable to download", MessageBoxButton.OK, MessageBoxImage.Warning));
    }


    /// <summary>
    /// Confirm Cancel of download
    /// </summary>
    internal bool confirmCancel(ModelItem item)
    {
        string m = "Cancel download of the following model?\r\n" + item.source;

        // Yes is the default button.
        return MessageBox.Show(window, m, "Confirm cancel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
    }


    public void updateStatus(TorrentClient.eDownloaderStatus status)
    {
        // Unchanged values skip the notification and tooltip update.
        if (status == this.status)
            return;

        this.status = status;
        notify(dispatcher, "statusText");
        updateTrayTooltip();
    }


    public void updateStatusExtra(string? extra)
    {
        if (extra == statusExtra)
            return;

        statusExtra = extra;
        notify(dispatcher, "statusExtra");
        updateTrayTooltip();
    }


    private void updateTrayTooltip()
    {
        // Null before handlePending creates the icon and after closing starts, so updates then are
        // dropped.
        trayIcon?.setTooltip(statusText, statusExtra);
    }


    #region Shutdown Logic


    /// <summary>
    /// Stages of the window shutdown procedure
    /// </summary>
    enum eShutdownStage : byte
    {
        /// <summary>
        /// Normal running; the first Closing has not happened yet.
        /// </summary>
        None,
        /// <summary>
        /// Shutdown has started and further Closing events are cancelled.
        /// </summary>
        Pending,
        /// <summary>
        /// Shutdown finished or timed out, so the next Closing is allowed.
        /// </summary>
        Completed
    }


    /// <summary>
    /// Where the shutdown code is currently stuck, or None for how it should operate normally.
    /// </summary>
    eShutdownStage shutdownStage = eShutdownStage.None;


    #endregion


    /// <summary>
    /// When the DownloaderViewModel() constructor fails and we build a non-live fake model.
    /// </summary>
    /// <remarks>Intended to be visible within Designer for XAML debugging, so needs to build even on a dev machine that's not able to run all the native code.</remarks>
    public DownloaderViewModel()
    {
        // Only enough state for binding: no downloader, window, tray icon or window event
        // handlers.
        preferences = new();
        logWriter = new DisabledLogWriter();

        modelsList = new(Dispatcher.CurrentDispatcher, logWriter);

        ModelSource[] availableModels = Models.availableModels;
        models = new ModelItem[availableModels.Length];
        for (int i = 0; i < availableModels.Length; ++i)
            models[i] = new ModelItem(this, availableModels[i], i);

        recommendedModels = models.Where(ModelFilters.recommended).ToArray();
        itemsSource = recommendedModels;
    }


    /// <summary>
    /// Log writer that does nothing, used by the DownloaderViewModel() constructor.
    /// </summary>
    private sealed class DisabledLogWriter : iLogWriterImpl
    {
        void iLogWriter.logMessage(eLogLevel level, string message)
        { }

        bool iLogWriter.willLogMessageOfLevel(eLogLevel lvl)
        {
            // Returning false tells callers that no level is logged.
            return false;
        }

        void IDisposable.Dispose()
        { }
    }
}
