/*
 * Tests that Logger writes timestamped, levelled lines through a LogWriter into log.txt, that a
 * new writer on the same folder appends, and that lines written from many threads at once are
 * never split or lost.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace ModelDownloader.Tests;

public class LogWriterTests
{
    [Fact]
    public void loggerWritesTimedLinesAndALaterWriterAppends()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        using (var writer = new LogWriter(folder))
        {
            Logger.info(writer, "The newly downloaded model {0} is now available", "Tiny");
            Logger.warning(writer, "Shutdown request timeout, quitting anyway");
        }
        // The first writer is disposed before this one opens, so the error becomes the third line
        // rather than overwriting the file.
        using (var writer = new LogWriter(folder))
            Logger.error(writer, new InvalidOperationException("disk full"), "modelDownloaded");

        string[] lines = File.ReadAllLines(Path.Combine(folder, "log.txt"));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} Info: The newly downloaded model Tiny is now available$", lines[0]);
        Assert.EndsWith(" Warning: Shutdown request timeout, quitting anyway", lines[1]);
        // Error lines carry the given context, then the exception type and message.
        Assert.Contains(" Error: modelDownloaded: System.InvalidOperationException: disk full", lines[2]);
    }

    [Fact]
    public void linesFromManyThreadsStayWhole()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        using (var writer = new LogWriter(folder))
        {
            // Dedicated threads, as the thread pool is busy with the other tests
            Task.WaitAll(Enumerable.Range(0, 8).Select(t => Task.Factory.StartNew(() =>
            {
                // Eight threads of 250 give 2000 lines, numbered 0 to 1999, each padded with 5000
                // characters.
                for (int i = 0; i < 250; i++)
                    Logger.info(writer, "line {0} {1}", t * 250 + i, new string('x', 5000));
            }, TaskCreationOptions.LongRunning)).ToArray());
        }

        string[] lines = File.ReadAllLines(Path.Combine(folder, "log.txt"));
        Assert.Equal(2000, lines.Length);
        Assert.All(lines, l => Assert.Matches(@" Info: line \d+ x{5000}$", l));
        // Distinct numbers prove no line was lost or duplicated.
        Assert.Equal(2000, lines.Select(l => Regex.Match(l, @"line (\d+)").Groups[1].Value).Distinct().Count());
        Directory.Delete(folder, true);
    }
}
