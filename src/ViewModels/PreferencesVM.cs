using System;
using System.IO;

namespace ModelDownloader.ViewModels;

/// <summary>
/// Where the downloader keeps its data and its models
/// </summary>
public sealed class PreferencesVM
{
    /// <summary>
    /// LocalApplicationData/ModelDownloader, for the log
    /// </summary>
    public string localData { get; }

    /// <summary>
    /// The models subfolder of localData, for the models and available.txt
    /// </summary>
    public string localModels { get; }

    /// <summary>
    /// Creates both folders
    /// </summary>
    public PreferencesVM()
    {
        localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModelDownloader");
        localModels = Path.Combine(localData, "models");
        Directory.CreateDirectory(localModels);
    }
}
