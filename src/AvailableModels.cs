using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ModelDownloader.Tray;

namespace ModelDownloader;

/// <summary>
/// A verified local model, as other programs see it
/// </summary>
readonly record struct AvailableModel(string id, long bytes);

/// <summary>
/// The list of verified local models that other programs read
/// </summary>
static class AvailableModels
{
	/// <summary>
	/// Replace available.txt in the folder: one model a line, id and bytes separated by a tab
	/// </summary>
	public static void write(string folder, IEnumerable<AvailableModel> list)
	{
		File.WriteAllLines(Path.Combine(folder, "available.txt"),
			list.Select(m => m.id + "\t" + m.bytes.ToString(CultureInfo.InvariantCulture)));
	}
}

/// <summary>
/// Tells other programs that available.txt has changed
/// </summary>
static class ModelsAvailable
{
	static readonly int message = WinApi.RegisterWindowMessageW("ModelDownloader.ModelsAvailable");

	public static void broadcast() => WinApi.broadcast(message);
}
