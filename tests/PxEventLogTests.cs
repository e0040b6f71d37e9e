/*
 * Builds a temporary store of three logs (Demo with two entries, Many with 51 and Empty with none)
 * and runs pxEventLog.exe under mono with Mono's event log pointed at that store. Run starts the
 * process, waits for it to exit and returns its nonblank output lines. ListPage reduces a list to
 * its page line and record numbers. xUnit makes a new instance per test, so each test gets a fresh
 * store, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs pxEventLog.exe with mono over Mono's file-backed event log: a folder per log, one
    /// file per entry, oldest first.
    /// </summary>
    public class PxEventLogTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own store.
        /// </summary>
        readonly string store = Path.Combine(Path.GetTempPath(), "pxEventLog-" + Guid.NewGuid().ToString("N"));

        public PxEventLogTests()
        {
            // The tests expect EntryType 1 and 2 to print as error and warning, and categories 0
            // and 3 as None and (3); the later time makes the Disk entry the newer one.
            WriteEntry("Demo", 1, 1073748824, 1, "Service Control Manager", 0, "20110411020832000", "The service failed to start.");
            WriteEntry("Demo", 2, 5, 2, "Disk", 3, "20110412101010000", "Disk is slow.");
            // These become records 0 to 50, and a list shows record 50 first.
            for (int n = 1; n <= 51; n++)
            {
                WriteEntry("Many", n, n, 4, "App", 0, "20120101000000000", "Entry " + n);
            }
            // An empty folder is a log with no entries, used for the empty list and details cases.
            Directory.CreateDirectory(Path.Combine(store, "Empty"));
        }

        public void Dispose()
        {
            Directory.Delete(store, true);
        }

        void WriteEntry(string log, int number, long instanceId, int entryType, string source, int category, string timeGenerated, string message)
        {
            Directory.CreateDirectory(Path.Combine(store, log));
            // Each entry has one header line per field, then a ReplacementStrings line of 1, then
            // the message ended by a NUL character.
            File.WriteAllText(Path.Combine(store, log, number + ".log"),
                "InstanceID: " + instanceId + "\nEntryType: " + entryType + "\nSource: " + source + "\nCategory: " + category +
                "\nTimeGenerated: " + timeGenerated + "\nReplacementStrings: 1\n" + message + "\0");
        }

        string[] Run(params string[] arguments)
        {
            Dictionary<string, string> environment = new Dictionary<string, string>();
            // The local: prefix points Mono's event log at store, and the C locale keeps dates and
            // texts independent of the host's settings.
            environment["MONO_EVENTLOG_TYPE"] = "local:" + store;
            environment["LANG"] = "C";
            environment["LC_ALL"] = "C";
            StringBuilder output = new StringBuilder();
            List<string> monoArguments = new List<string> { Programs.PxEventLog };
            monoArguments.AddRange(arguments);
            using (Process process = Programs.Start("mono", monoArguments.ToArray(), store, environment, output))
            {
                // The timed wait limits a hang to 60 s; the untimed wait then lets the redirected
                // output finish before it is read.
                Assert.True(process.WaitForExit(60000));
                process.WaitForExit();
                // Reported mistakes also exit with 0, which MistakesAreReported relies on.
                Assert.Equal(0, process.ExitCode);
            }
            // RemoveEmptyEntries drops the blank line added by the end-of-stream event and any
            // empty lines the program writes.
            return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The page line and the record numbers of the list, in the order printed.</summary>
        string ListPage(params string[] arguments)
        {
            string[] lines = Run(arguments);
            Assert.Equal("iPhone EventLogGrid|Start", lines.First());
            Assert.Equal("iPhone EventLogGrid|End", lines.Last());
            // For the lines Start, p|1|26, two el lines ending in 50 and 49, then End, this gives
            // "p|1|26 50,49"; with no entries the join is empty and a trailing space remains.
            return lines[1] + " " + string.Join(",", lines.Skip(2).SkipLast(1).Select(line => line.Split('|').Last()));
        }

        [Fact]
        public void VersionAndLogList()
        {
            Assert.Equal(new[] { "1.0.0" }, Run("-v"));

            // The five lines are the start line, the end line and one line per log folder giving
            // its entry count.
            string[] lines = Run("-loglist");
            Assert.Equal(5, lines.Length);
            Assert.Equal("iPhone EventLog|Start", lines[0]);
            Assert.Contains("Demo|2", lines);
            Assert.Contains("Many|51", lines);
            Assert.Equal("iPhone EventLog|End", lines[4]);
        }

        [Fact]
        public void ListIsNewestFirstAndPaged()
        {
            // Newest first: the Disk entry, record 1, comes before record 0, and p|1|1 reads as
            // page 1 of 1.
            Assert.Equal(new[]
            {
                "iPhone EventLogGrid|Start",
                "p|1|1",
                "el|warning|04-12-2011|10:10:10|Disk|5|1",
                "el|error|04-11-2011|02:08:32|Service Control Manager|7000|0",
                "iPhone EventLogGrid|End",
            }, Run("-l", "Demo"));

            // At 2 per page, 51 entries make 26 pages; page 0 falls back to page 1.
            Assert.Equal("p|1|26 50,49", ListPage("-l", "Many", "-n", "2"));
            Assert.Equal("p|2|26 48,47", ListPage("-l", "Many", "-n", "2", "-p", "2"));
            Assert.Equal("p|1|26 50,49", ListPage("-l", "Many", "-n", "2", "-p", "0"));
            // 51 entries at 2 a page: the last, partial page holds index 0 alone.
            Assert.Equal("p|26|26 0", ListPage("-l", "Many", "-n", "2", "-p", "26"));
            Assert.Equal("p|26|26 0", ListPage("-l", "Many", "-n", "2", "-p", "99"));
            // Below 1 or above 50 a page falls back to 50 entries.
            string fifty = "p|1|2 " + string.Join(",", Enumerable.Range(1, 50).Reverse());
            // At 50 per page, 51 entries make 2 pages, and page 1 holds records 50 down to 1.
            Assert.Equal(fifty, ListPage("-l", "Many", "-n", "0"));
            Assert.Equal(fifty, ListPage("-l", "Many", "-n", "51"));
            // With no entries the page line reads page 1 of 0 and no records follow, even when
            // page 2 is asked for.
            Assert.Equal("p|1|0 ", ListPage("-l", "Empty", "-p", "2"));
        }

        [Fact]
        public void DetailsOfOneRecord()
        {
            // Record 0 is the oldest entry; indices 1 to 7 are fixed fields, and index 8 is
            // checked only by its prefix.
            string[] lines = Run("-l", "Demo", "-r", "0");
            Assert.Equal("iPhone EventLogDetails|Start", lines.First());
            Assert.Equal(new[]
            {
                "date|04/11/2011",
                "time|02:08:32",
                "type|error",
                "src|Service Control Manager",
                "eid|7000",
                "cat|None",
                "user|N/A",
            }, lines.Skip(1).Take(7));
            Assert.StartsWith("com|", lines[8]);
            Assert.Equal(new[] { "desc|The service failed to start.", "rec|0", "iPhone EventLogDetails|End" }, lines.Skip(9));

            // -1 picks the newest entry, record 1.
            string[] newest = Run("-l", "Demo", "-r", "-1");
            Assert.Contains("type|warning", newest);
            Assert.Contains("cat|(3)", newest);
            Assert.Contains("rec|1", newest);

            // With two entries, record 2 lies past the end and the details of record 0 come back.
            string[] pastTheEnd = Run("-l", "Demo", "-r", "2");
            Assert.Contains("type|error", pastTheEnd);
            Assert.Contains("rec|0", pastTheEnd);

            // An empty log prints only the start and end lines of the details.
            Assert.Equal(new[] { "iPhone EventLogDetails|Start", "iPhone EventLogDetails|End" }, Run("-l", "Empty", "-r", "-1"));
        }

        [Fact]
        public void MistakesAreReported()
        {
            // Each mistake prints a single message line with no start or end lines.
            Assert.Equal(new[] { "Missing parameter -l <log name>." }, Run("-n", "5"));
            Assert.Equal(new[] { "EventLog 'Nope' does not exist." }, Run("-l", "Nope"));
            Assert.Equal(new[] { "EventLog 'Nope' does not exist." }, Run("-l", "Nope", "-r", "0"));
        }
    }
}
