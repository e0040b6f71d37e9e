using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;

namespace PowerShellShell
{
    /// <summary>
    /// Runs every .ps1 under rootPath at start, reruns .ps1 files that change in scripts or
    /// directly in rootPath, and answers each .plc request in scripts with a tab-separated .out
    /// table.
    /// </summary>
    class PowerShellShell
    {
        List<string> watchedPathList;
        List<FileSystemWatcher> watchers;
        Runspace globalRs;

        /// <summary>
        /// Relative to the working directory, which is also where the runspace starts; ".." is the
        /// folder above it.
        /// </summary>
        String rootPath = "..";

        public PowerShellShell()
        {

        }

        // One pipeline at a time: the start-up run and both watchers share globalRs.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<Collection<PSObject>> executeScripts(List<string> scripts)
        {
            List<Collection<PSObject>> result = new List<Collection<PSObject>>();

            // An exception stops the loop, so the scripts after the failing one do not run and the
            // returned list is shorter than scripts.
            try
            {
                foreach (String script in scripts)
                {
                    Console.WriteLine(script);
                    // Every pipeline runs in the same runspace, so variables such as $rootPath and
                    // $result carry over to later scripts and requests.
                    Pipeline pipeline = globalRs.CreatePipeline(script);
                    Collection<PSObject> executionResult = pipeline.Invoke();
                    result.Add(executionResult);
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception);
            }
            return result;
        }

        public void initialize()
        {
            watchedPathList = new List<string>();
            // Relative to the working directory. When the folder is missing, setting Path below
            // throws, initialize fails, and run prints the error and ends.
            watchedPathList.Add(@"scripts");

            watchers = new List<FileSystemWatcher>();


            foreach (String watchedPath in watchedPathList)
            {
                // No filter is set, so any change in scripts raises the event; the handler picks
                // out .ps1 and .plc files.
                FileSystemWatcher watcher = new FileSystemWatcher();
                watcher.Path = watchedPath;

                watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                watcher.EnableRaisingEvents = true;
                // The field keeps each watcher reachable after initialize returns, so a garbage
                // collection does not end its events.
                watchers.Add(watcher);
            }

            // Watches only rootPath itself, not its subfolders, and only .ps1 files.
            FileSystemWatcher fswroot = new FileSystemWatcher();
            fswroot.Path = rootPath;
            fswroot.Filter = "*.ps1";
            fswroot.Changed += new FileSystemEventHandler(watcher_Changed);
            fswroot.EnableRaisingEvents = true;
            watchers.Add(fswroot);
            


            InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
            globalRs = RunspaceFactory.CreateRunspace(initialSessionState);
            globalRs.Open();

            List<String> scripts = new List<String>();
            scripts.Add("$rootPath = \""+rootPath+"\"");
            // Recurses, so the .ps1 files in the scripts folder also run at start.
            scripts.Add(@"gci -re $rootPath -in *.ps1 | foreach-object {& $_.FullName}  ");
            // Events that arrive during this run wait on the lock of executeScripts until it ends.
            executeScripts(scripts);
        }

        /// <summary>
        /// Only an exception from initialize ends the loop; script errors are caught in
        /// executeScripts. Watcher events are handled on other threads while this one sleeps.
        /// </summary>
        public void run()
        {
            try
            {
                initialize();
                while (true)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error processing script : " + exception.Message + " , " + exception.StackTrace);
            }
            finally
            {
                // Still null when initialize failed before the runspace was created.
                if (globalRs != null)
                {
                    globalRs.Close();
                }
            }
        }

        /// <summary>
        /// Events can arrive on several threads at once, and one save can raise more than one
        /// Changed event.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Console.WriteLine("watcher_created : " + e.FullPath + " , " + e.ChangeType );
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                if (!e.FullPath.EndsWith(".out"))
                {
                    if (e.FullPath.ToLower().EndsWith(".ps1"))
                    {
                        List<String> scripts = new List<String>();
                        // Single quotes in the path are doubled so that it stays one single-quoted
                        // PowerShell string.
                        scripts.Add(@"& '.\" + e.FullPath.Replace("'", "''") + "'");
                        executeScripts(scripts);
                    }
                    if (e.FullPath.ToLower().EndsWith(".plc"))
                    {
                        Console.WriteLine("file was created : " + e.FullPath);

                        String[] scripts;
                        try
                        {
                            scripts = System.IO.File.ReadAllLines(e.FullPath);
                        }
                        catch (IOException)
                        {
                            // An event for a request answered and deleted already, or still locked by its writer, is passed over.
                            return;
                        }
                        // Deleted before the commands run, so later events for this request find
                        // no file and return at the read above.
                        System.IO.File.Delete(e.FullPath);
                        List<String> scriptsAndOutputs = new List<String>();
                        foreach (String script in scripts)
                        {
                            // Each line becomes "$result=<line>" and then "$result", so the
                            // assignment gives an empty result and the second script gives the
                            // line's output. Example: two lines give four scripts, with output at
                            // positions 1 and 3.
                            String outputScript = @"$result";
                            scriptsAndOutputs.Add(outputScript + "=" + script);
                            scriptsAndOutputs.Add(outputScript);
                        }

                        List<Collection<PSObject>> executedscripts = executeScripts(scriptsAndOutputs);
                        scriptsAndOutputs = new List<String>();
                        List<String> scriptOutputKeys = new List<String>();

                        // Set from the first line that returns anything. It prefixes every row,
                        // and when it is System.String every later line is taken as text and no
                        // format data is looked up.
                        String type = null;

                        
                        foreach (Collection<PSObject> outputs in executedscripts)
                        {
                            
                            if (outputs.Count > 0)
                            {
                                // Only the first object of each line chooses that line's columns.
                                PSObject output = outputs[0];
                                if (type == null)
                                {
                                    Console.WriteLine("pso : " + output);
                                    Console.WriteLine("pso type : " + output.GetType());
                                    type = output.BaseObject.GetType().ToString();
                                }
                                if (type == "System.String") { scriptOutputKeys.Add("System.String"); }
                                else
                                {
                                    scriptsAndOutputs.Clear();
                                    scriptsAndOutputs.Add(@"$fi = get-formatdata -typename " + output.BaseObject.GetType());
                                    scriptsAndOutputs.Add(@"$fi.FormatViewDefinition[0].control.rows");
                                    List<Collection<PSObject>> formatResults = executeScripts(scriptsAndOutputs);

                                    foreach (Collection<PSObject> formatOutputs in formatResults)
                                    {
                                        // A view that is not a table has no rows.
                                        if (formatOutputs.Count > 0 && formatOutputs[0] != null)
                                        {
                                            TableControlRow tableControlRow = (TableControlRow)(formatOutputs[0].BaseObject);
                                            foreach (TableControlColumn column in tableControlRow.Columns)
                                            {
                                                // The key is the entry's value: a property name, or
                                                // for a script-block column its script text. A cell
                                                // is filled only from a property of exactly that
                                                // name.
                                                scriptOutputKeys.Add(column.DisplayEntry.Value);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Each line's results added their type's columns; each column is written once.
                        scriptOutputKeys = scriptOutputKeys.Distinct().ToList();

                        TextWriter textWriter = new StreamWriter(e.FullPath + ".out");

                        // The count includes Row Number. Example: the single key System.String
                        // gives "^~^T,2,Row Number,System.String".
                        textWriter.Write("^~^T,"+(scriptOutputKeys.Count+1)+",Row Number");
                        foreach (String scriptOutputKey in scriptOutputKeys)
                        {
                            textWriter.Write("," + scriptOutputKey);
                        }
                        textWriter.WriteLine();

                        List<Dictionary<String, String>> scriptOutputs = new List<Dictionary<string, string>>();
                        // Script properties, such as a file's UnixMode, are read on this thread.
                        Runspace.DefaultRunspace = globalRs;

                        foreach (Collection<PSObject> outputs in executedscripts)
                        {
                            if (outputs.Count > 0)
                            {
                                // Every object of every line becomes one row, and rows are
                                // numbered from 0 across all lines.
                                foreach (PSObject psObject in outputs)
                                {
                                    Dictionary<String, String> scriptOutput = new Dictionary<string, string>();
                                    PSMemberInfoCollection<PSPropertyInfo> props = psObject.Properties;
                                    foreach (PSPropertyInfo property in props)
                                    {
                                        if (scriptOutputKeys.Contains(property.Name))
                                        {
                                            // A null value stays null and is written as an empty
                                            // cell.
                                            scriptOutput.Add(property.Name, property.Value?.ToString());
                                        }
                                    }
                                    if (psObject.BaseObject.GetType().ToString() == "System.String")
                                    {
                                        scriptOutput.Add("System.String", psObject.ToString());
                                    }
                                    scriptOutputs.Add(scriptOutput);
                                }
                            }
                        }

                        int rowIndex = 0;
                        foreach (Dictionary<String, String> scriptOutput in scriptOutputs)
                        {
                            textWriter.Write(@"{!indexed_" + type + @"}" + rowIndex + @"{!}");

                            foreach (String key in scriptOutputKeys)
                            {
                                // A key the row lacks gives null, which writes nothing, so the
                                // cell is empty between its tabs.
                                textWriter.Write("\t"); textWriter.Write(scriptOutput.GetValueOrDefault(key));
                            }

                            textWriter.WriteLine();
                            rowIndex++;
                        }

                        textWriter.Flush();
                        textWriter.Close();
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            PowerShellShell powerShellShell = new PowerShellShell();
            powerShellShell.run();
        }
    }
}
