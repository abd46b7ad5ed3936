using System;

namespace ModelDownloader.ViewModels;

/// <summary>
/// Filters for the list of models
/// </summary>
internal static class ModelFilters
{
    /// <summary>
    /// Condition to determine whether a model should be in the recommended list
    /// </summary>
    public static bool recommended(ModelItem item)
    {
        // Ordinal, case-insensitive prefix match, so any id beginning with one of the three
        // prefixes is recommended regardless of the current culture.
        string id = item.source.id;

        if (id.StartsWith("Voxtral", StringComparison.OrdinalIgnoreCase))
            return true;
        if (id.StartsWith("Whisper-Turbo", StringComparison.OrdinalIgnoreCase))
            return true;
        if (id.StartsWith("Whisper-Large", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
