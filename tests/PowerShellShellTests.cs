using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts PowerShellShell in parent/host, where host holds scripts/, and ends it afterwards.
    /// </summary>
    public class PowerShellShellTests : IDisposable
    {
        readonly string parent = Path.Combine(Path.GetTempPath(), "PowerShellShell-" + Guid.NewGuid().ToString("N"));
        readonly string host;
        readonly string scripts;
        readonly StringBuilder output = new StringBuilder();
        Process process;

        public PowerShellShellTests()
        {
            host = Path.Combine(parent, "host");
            scripts = Path.Combine(host, "scripts");
            Directory.CreateDirectory(host);
        }

        public void Dispose()
        {
            if (process != null)
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
                process.WaitForExit();
                process.Dispose();
            }
            Directory.Delete(parent, true);
        }

        /// <summary>Starts the program with a start.ps1 in the parent folder that writes start.txt.</summary>
        void Start()
        {
            WriteScript(Path.Combine(parent, "start.ps1"), "start.txt", "started");
            process = Programs.Start("dotnet", new[] { Programs.PowerShellShell }, host, new Dictionary<string, string>(), output);
        }

        /// <summary>A script that writes value into the file name under the parent folder.</summary>
        void WriteScript(string path, string name, string value)
        {
            File.WriteAllText(path, "Set-Content -Path '" + Path.Combine(parent, name) + "' -Value '" + value + "'\n");
        }

        static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return null;
            }
        }

        void AssertFileBecomes(string path, string expected)
        {
            Programs.WaitFor(() => Read(path) == expected);
            Assert.Equal(expected, Read(path));
        }

        /// <summary>Drops name.plc into scripts and returns its path.</summary>
        string Drop(string name, string commands)
        {
            string plc = Path.Combine(scripts, name + ".plc");
            // A new file gets its text in one write; File.WriteAllText truncates first, and the
            // watcher would take that for a finished, empty request.
            using (FileStream stream = new FileStream(plc, FileMode.CreateNew))
            {
                stream.Write(Encoding.UTF8.GetBytes(commands + "\n"));
            }
            return plc;
        }

        /// <summary>Drops name.plc into scripts and returns its answer once written.</summary>
        string Request(string name, string commands, int lines)
        {
            string plc = Drop(name, commands);
            Programs.WaitFor(() => Read(plc + ".out") is string answer && answer.Split('\n').Length == lines + 1);
            Assert.False(File.Exists(plc));
            return Read(plc + ".out");
        }

        [Fact]
        public void RunsParentScriptsAtStart()
        {
            Directory.CreateDirectory(scripts);
            Start();
            AssertFileBecomes(Path.Combine(parent, "start.txt"), "started\n");
        }

        [Fact]
        public void RerunsChangedScripts()
        {
            Directory.CreateDirectory(scripts);
            string inScripts = Path.Combine(scripts, "t.ps1");
            string inParent = Path.Combine(parent, "r.ps1");
            WriteScript(inScripts, "t.txt", "t1");
            WriteScript(inParent, "r.txt", "r1");
            Start();
            // Changes are only taken once the start-up run is over; t.ps1, deepest, runs last.
            AssertFileBecomes(Path.Combine(parent, "r.txt"), "r1\n");
            AssertFileBecomes(Path.Combine(parent, "start.txt"), "started\n");
            AssertFileBecomes(Path.Combine(parent, "t.txt"), "t1\n");

            WriteScript(inScripts, "t.txt", "t2");
            AssertFileBecomes(Path.Combine(parent, "t.txt"), "t2\n");
            WriteScript(inParent, "r.txt", "r2");
            AssertFileBecomes(Path.Combine(parent, "r.txt"), "r2\n");

            // The watcher on the parent folder outlives a garbage collection.
            Request("gc", "[System.GC]::Collect(); [System.GC]::WaitForPendingFinalizers()", 1);
            WriteScript(inParent, "r.txt", "r3");
            AssertFileBecomes(Path.Combine(parent, "r.txt"), "r3\n");
        }

        [Fact]
        public void AnswersPlcRequests()
        {
            Directory.CreateDirectory(scripts);
            Start();
            AssertFileBecomes(Path.Combine(parent, "start.txt"), "started\n");

            string names = Request("names", "Get-ChildItem -Name ..", 4);
            Assert.Equal(
                "^~^T,2,Row Number,System.String\n" +
                "{!indexed_System.String}0{!}\thost\n" +
                "{!indexed_System.String}1{!}\tstart.ps1\n" +
                "{!indexed_System.String}2{!}\tstart.txt\n",
                names);

            Assert.Equal(
                "^~^T,4,Row Number,LCID,Name,DisplayName\n" +
                "{!indexed_System.Globalization.CultureInfo}0{!}\t127\t\tInvariant Language (Invariant Country)\n",
                Request("culture", "[System.Globalization.CultureInfo]::InvariantCulture", 2));

            // Columns of several lines are taken once each; a row without a column's value, or with
            // a null one, leaves its cell empty.
            Assert.Equal(
                "^~^T,5,Row Number,LCID,Name,DisplayName,Value\n" +
                "{!indexed_System.Globalization.CultureInfo}0{!}\t127\t\tInvariant Language (Invariant Country)\t\n" +
                "{!indexed_System.Globalization.CultureInfo}1{!}\t\tx\t\t\n",
                Request("mixed", "[System.Globalization.CultureInfo]::InvariantCulture\nSet-Variable x -Value $null -PassThru", 3));

            // A view that is not a table gives no columns; a file's script properties are read.
            string[] dateAndFolder = Request("folder", "Get-Date\nGet-Item ..", 3).Split('\n');
            Assert.Equal("^~^T,7,Row Number,UnixMode,User,Group,'{0:d} {0:HH}:{0:mm}' -f $_.LastWriteTime,Size,NameString", dateAndFolder[0]);
            Assert.Equal("{!indexed_System.DateTime}0{!}\t\t\t\t\t\t", dateAndFolder[1]);
            Assert.StartsWith("{!indexed_System.DateTime}1{!}\td", dateAndFolder[2]);

            // A second event for a request, its time set while another request runs, comes once the
            // request is answered and deleted, and is passed over.
            string slow = Drop("slow", "Start-Sleep 2");
            Programs.WaitFor(() => !File.Exists(slow));
            string touched = Drop("touched", "Get-ChildItem -Name ..");
            File.SetLastWriteTimeUtc(touched, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(names, Request("after", "Get-ChildItem -Name ..", 4));
            Assert.Equal(names, Read(touched + ".out"));
        }

        [Fact]
        public void EndsWithoutScriptsFolder()
        {
            Start();
            Assert.True(process.WaitForExit(60000));
            process.WaitForExit();
            Assert.Contains("Error processing script : ", output.ToString());
        }
    }
}
