/*
 * Reads the local machine's Windows event logs and prints them as pipe-delimited lines between
 * start and end marker lines. Main checks its flags in a fixed order: -loglist, then -v, each of
 * which exits at once. Otherwise it requires -l and then prints either one entry's details, when
 * -r parses as an integer, or a page of summary rows, newest first. The argument helpers scan the
 * raw args array and signal a missing option with "" or -33. Each summary row ends with the
 * entry's index, which is the value -r takes to fetch that entry's details.
 */
using System;
using System.Diagnostics;

/// <summary>
/// 
/// pxEventLog  -  Returns data in pipe-delimited format from the Window Event Log. Data formatted for iphone usage.
/// 
/// Params:
///      -l [Application | Security | System | ...] - name of event log to get events from
///      -n n1 - number of records to return - defaults to 50
///      -p p1 - page of data to get if -n xx is given - defaults to 1
///      -r nn - read record nn
///      -loglist - return list of event logs on system
///      -v - display version
/// </summary>
/// <returns>
/// pipe-delimited formatted data
/// "el|Error|04/11/2011|02:08:32|Service Control Manager|7000|163368"
/// </returns>

namespace iphoneEventLog
{
    class Program
    {
        static void Main(string[] args)
        {
            string version = "1.0.0";

            string logName = "";
            //defaults
            int numrecords = 50;
            int nRecords = numrecords;
            int pageNo = 1;

            int recordWanted = 0;

            // This check comes before -v, so when both flags are given only the log list is
            // printed.
            if (pxArgHave(args, "-loglist"))
            {
                doLogList();
                System.Environment.Exit(0);
            }

            if (pxArgHave(args, "-v"))
            {
                System.Console.WriteLine(version);
                System.Environment.Exit(0);
            }

            logName = pxArgGetString(args, "-l");
            // A missing or non-numeric -n or -p comes back as -33, which the clamps below turn
            // into 50 and 1.
            nRecords = pxArgGetInt(args, "-n");
            pageNo = pxArgGetInt(args, "-p");

            recordWanted = pxArgGetInt(args, "-r");

            if (logName == "")
            {
                System.Console.WriteLine("Missing parameter -l <log name>.");
                System.Environment.Exit(0);
            }

            // -33 is the value pxArgGetInt returns when -r is absent or not an integer, so any
            // parsed value, negative ones included, selects single-record mode. A log that does
            // not exist goes on to the check below, which reports it.
            if (recordWanted != -33 && pxEventLogExists(logName))
            {
                pxGetRecord(logName, recordWanted);
                System.Environment.Exit(0);
            }


            //set defaults
            if (nRecords < 1)
                nRecords = numrecords;
            // Page size is capped at 50, so -n 200 still lists 50 rows.
            if (nRecords > numrecords)
                nRecords = numrecords;

            if (pageNo < 1)
                pageNo = 1;

            if (!pxEventLogExists(logName))
            {
                System.Console.WriteLine("EventLog '" + logName + "' does not exist.");
                System.Environment.Exit(0);
            }

            // The output is this marker, then one p|page|pages line, then up to nRecords el rows,
            // then the End marker.
            System.Console.WriteLine("iPhone EventLogGrid|Start");

            int i = 1;

            string time = "";
            string dt;

            EventLog elog = new EventLog(logName, Environment.MachineName);
            int lastrecord = elog.Entries.Count;
            // This is integer division, so Ceiling changes nothing and the next line adds the
            // partial page. For example, 120 entries at 50 per page gives 2, and the remainder of
            // 20 makes it 3 pages.
            double calcnrecs = lastrecord / nRecords;
            int numpages = (int)Math.Ceiling(calcnrecs);
            if (lastrecord % nRecords != 0) numpages = numpages + 1;

            // An empty log has no pages and stays on page 1, which lists nothing.
            if (pageNo > numpages) pageNo = Math.Max(numpages, 1);

            // Entries are indexed oldest first, so pages count back from the newest entry. With
            // 120 entries and 50 per page, page 2 starts at index 69 and page 3 starts at index
            // 19.
            int startIndex = elog.Entries.Count - 1 - ((pageNo - 1) * nRecords);

            System.Console.WriteLine("p|" + pageNo.ToString() + "|" + numpages.ToString());

            int eventId = 0;
            int recordNumber = 0;

            // The loop stops at index 0 or after nRecords rows, because i starts at 1 and the
            // break fires once the count passes nRecords. A final partial page therefore lists
            // only its remainder.
            for (int ievl = startIndex; ievl >= 0; ievl--)
            {
                EventLogEntry entry = elog.Entries[ievl];

                dt = entry.TimeGenerated.ToShortDateString();
                // The short date follows the current culture, and any slashes in it are turned
                // into dashes.
                dt = dt.Replace('/', '-');

                time = entry.TimeGenerated.ToLongTimeString();

                eventId = pxGetEventID(entry.InstanceId);
                // The index itself is printed as the record number, so passing it to -r shows the
                // same entry.
                recordNumber = ievl;

                System.Console.WriteLine("el|" + entry.EntryType.ToString().ToLower() + "|" + dt + "|" + time + "|" + entry.Source + "|" + eventId.ToString() + "|" + recordNumber.ToString());
                if (++i > nRecords)
                {
                    break;
                }
            }

            elog.Close();

            System.Console.WriteLine("iPhone EventLogGrid|End");
        }

        /// <summary>
        /// Prints one name|entry-count line for each log on this machine, between its own markers.
        /// </summary>
        private static void doLogList()
        {
            EventLog[] myLogs;
            //Get list of all the logs on the local computer
            myLogs = EventLog.GetEventLogs(Environment.MachineName);
            System.Console.WriteLine("iPhone EventLog|Start");
            for (int i = 0; i < myLogs.Length; i++)
            {
                System.Console.WriteLine(myLogs[i].Log + "|" + myLogs[i].Entries.Count);
            }

            System.Console.WriteLine("iPhone EventLog|End");
        }

        /// <summary>
        /// Returns the word after the first exact, case-sensitive match of opt, or "" when opt is
        /// absent or is the last word. The next word is taken even if it is itself a flag.
        /// </summary>
        private static string pxArgGetString(string[] args, string opt)
        {
            int argsCount = args.Length;

            for (int i = 0; i < argsCount; i++)
            {
                if (args[i] == opt)
                {
                    if ((i + 1) < argsCount)
                        return (args[i + 1]);
                }
            }

            return "";
        }

        /// <summary>
        /// -33 is the sentinel for an absent or unparseable option, so an explicit -33 cannot be
        /// told apart from absence.
        /// </summary>
        private static int pxArgGetInt(string[] args, string opt)
        {
            string sInt = pxArgGetString(args, opt);

            if (sInt == "")
                return -33;

            if (int.TryParse(sInt, out int convertedValue))
                return convertedValue;
            else
                return -33;
        }

        /// <summary>
        /// Gives false when the option is absent or its value is not a bool.TryParse form such as
        /// "true" or "false".
        /// </summary>
        private static bool pxArgGetBool(string[] args, string opt)
        {
            bool boolVar;

            string sBool = pxArgGetString(args, opt);

            if (sBool == "")
                return false;

            if (bool.TryParse(sBool, out boolVar))
                return boolVar;
            else
                return false;
        }

        /// <summary>
        /// Matches the whole word anywhere in args, including a position where it is the value of
        /// another option.
        /// </summary>
        private static bool pxArgHave(string[] args, string opt)
        {
            int argsCount = args.Length;

            for (int i = 0; i < argsCount; i++)
            {
                if (args[i] == opt)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The log list is enumerated again on every call, and names must match Log exactly.
        /// </summary>
        private static bool pxEventLogExists(string logname)
        {
            EventLog[] myLogs;
            //Get list of all the logs on the local computer
            myLogs = EventLog.GetEventLogs(Environment.MachineName);

            for (int i = 0; i < myLogs.Length; i++)
            {
                if (logname == myLogs[i].Log)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds key|value lines joined by newlines, with no newline after the final rec line
        /// because WriteLine adds it. Unlike the summary rows, this date keeps its slashes.
        /// </summary>
        private static string pxGetRecordDetails(EventLogEntry e, int myindex)
        {
            int eventid;

            eventid = pxGetEventID(e.InstanceId);

            string sCategory = e.Category;

            // Shows an unnamed category, which reads "(0)", as None.
            if (sCategory == "(0)")
                sCategory = "None";

            string sRetDetail = "date|" + e.TimeGenerated.ToShortDateString() + "\n";
            sRetDetail = sRetDetail + "time|" + e.TimeGenerated.ToLongTimeString() + "\n";
            sRetDetail = sRetDetail + "type|" + e.EntryType.ToString().ToLower() + "\n";
            sRetDetail = sRetDetail + "src|" + e.Source + "\n";
            sRetDetail = sRetDetail + "eid|" + eventid.ToString() + "\n";
            sRetDetail = sRetDetail + "cat|" + sCategory + "\n";
            sRetDetail = sRetDetail + "user|" + pxSetDefault(e.UserName, "N/A") + "\n";
            sRetDetail = sRetDetail + "com|" + e.MachineName + "\n";
            sRetDetail = sRetDetail + "desc|" + e.Message.Trim() + "\n";
            sRetDetail = sRetDetail + "rec|" + myindex.ToString();

            return sRetDetail;
        }

        private static string pxSetDefault(string val, string def)
        {
            if (string.IsNullOrEmpty(val))
                return def;
            return val;
        }

        /// <summary>
        /// Wraps one entry's details in Details start and end markers. The record is chosen by
        /// index into Entries.
        /// </summary>
        private static void pxGetRecord(string logname, int recordWanted)
        {
            System.Console.WriteLine("iPhone EventLogDetails|Start");

            EventLog elog = new EventLog(logname, Environment.MachineName);

            int idx = recordWanted;

            // Out-of-range indexes are clamped rather than rejected. With 10 entries, -r -5 gives
            // index 9, the newest, and -r 15 gives index 0, the oldest.
            if (idx < 0)
                idx = elog.Entries.Count - 1;

            if (idx >= elog.Entries.Count)
                idx = 0;

            // An empty log has no entry to show.
            if (elog.Entries.Count > 0)
            {
                System.Console.WriteLine(pxGetRecordDetails(elog.Entries[idx], idx));
            }

            System.Console.WriteLine("iPhone EventLogDetails|End");
        }

        /// <summary>
        /// Keeps the low 30 bits of the instance ID's magnitude and restores its sign. For example,
        /// 3221232472 (0xC0001B58) gives 7000, and -3221232472 gives -7000.
        /// </summary>
        private static int pxGetEventID(long instanceID)
        {
            long val = instanceID < 0 ? -instanceID : instanceID;

            int eventId = (int)(val & 0x3FFFFFFF);


            if (instanceID < 0)
                eventId = -eventId;
            return eventId;
        }
    }
}
