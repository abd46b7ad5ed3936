/*
 * Tests reading the model catalog, the catalog shipped beside the executable, and writing the
 * verified list of available models to available.txt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ModelDownloader.Tests;

public class CatalogTests
{
    [Fact]
    public void catalogGivesOneModelPerLineAndSkipsCommentsAndEmptyLines()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "catalog.txt");
        // A comment line starting with #, an empty line and two tab-separated id, byte count and
        // hex SHA-256 entries; only the two entries must come back.
        File.WriteAllText(path, "# id\tbytes\tsha256\n\nWhisper-Large\t1500000000\t00ff10\nTiny\t75\tab\n");

        ModelSource[] models = Models.readCatalog(path);

        Assert.Equal(new[] { "Whisper-Large", "Tiny" }, models.Select(m => m.id));
        Assert.Equal(1500000000L, models[0].bytes);
        Assert.Equal(new byte[] { 0x00, 0xFF, 0x10 }, models[0].sha256);
    }

    [Fact]
    public void shippedCatalogBesideTheExecutableHoldsNoModel()
    {
        Assert.Empty(Models.availableModels);
    }

    [Fact]
    public void verifiedListReplacesTheOldFileWithIdAndBytesPerLine()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        AvailableModels.write(folder, new AvailableModel[] { new("A", 1), new("B", 2), new("C", 3) });
        // The second write must replace the three-line list rather than append to it.
        AvailableModels.write(folder, new AvailableModel[] { new("Whisper-Turbo", 1600000000), new("Tiny", 75) });

        Assert.Equal(new[] { "Whisper-Turbo\t1600000000", "Tiny\t75" }, File.ReadAllLines(Path.Combine(folder, "available.txt")));
    }
}
