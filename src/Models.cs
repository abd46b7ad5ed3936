using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ModelDownloader;

/// <summary>
/// A model that the catalog offers for download
/// </summary>
public sealed class ModelSource
{
	/// <summary>
	/// Name of the model, and of its file without the .cgml extension
	/// </summary>
	public string id { get; }

	/// <summary>
	/// Size of the model file
	/// </summary>
	public long bytes { get; }

	/// <summary>
	/// Expected SHA-256 of the model file
	/// </summary>
	public byte[] sha256 { get; }

	public ModelSource(string id, long bytes, byte[] sha256)
	{
		this.id = id;
		this.bytes = bytes;
		this.sha256 = sha256;
	}

	/// <summary>
	/// How messages name the model
	/// </summary>
	public override string ToString() => $"{id}, {bytes:N0} bytes";
}

/// <summary>
/// The catalog of models and their torrents, in the models folder beside the executable
/// </summary>
static class Models
{
	static readonly string folder = Path.Combine(AppContext.BaseDirectory, "models");

	/// <summary>
	/// Read once, from catalog.txt
	/// </summary>
	public static readonly ModelSource[] availableModels = readCatalog(Path.Combine(folder, "catalog.txt"));

	/// <summary>
	/// One model a line: id, bytes and SHA-256 in hex, separated by tabs; empty lines and lines
	/// starting with # are skipped.
	/// </summary>
	internal static ModelSource[] readCatalog(string path)
	{
		return File.ReadLines(path)
			.Where(line => line.Length > 0 && line[0] != '#')
			.Select(line => line.Split('\t'))
			.Select(f => new ModelSource(f[0], long.Parse(f[1], CultureInfo.InvariantCulture), Convert.FromHexString(f[2])))
			.ToArray();
	}

	/// <summary>
	/// Open the model's torrent, id.torrent
	/// </summary>
	public static Stream torrent(ModelSource source) => File.OpenRead(Path.Combine(folder, source.id + ".torrent"));
}
