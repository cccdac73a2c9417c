/*
 * Runs one alarm-log search from the command line and blocks until its end event fires. Unit mode
 * registers the alarm XML and starts one search for the first listed unit. Global mode registers
 * every listed unit with the same servers, ids and XML, then starts one search over all of them.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using ASM970.Lib.AlarmLog;
using ASM970.Lib.XML;

namespace ASM970.Example
{
    //Runs one alarm-log search and prints what onAlarmlogSearchEnd reports.
    public class Program
    {
        public static int Main(string[] args)
        {
            // Eight arguments are the minimum because at least one alarm id must follow the two
            // times.
            if (args.Length < 8 || (args[0] != "unit" && args[0] != "global"))
            {
                Console.Error.WriteLine("usage: unit|global ALARMS.xml MAIN SUB UNIT[,UNIT...] START END ID...");
                return 1;
            }

            ResultDat data_alm = new ResultDat();
            data_alm.XmlData = File.ReadAllText(args[1]);
            string[] ipaddrs = new string[] { args[2], args[3] };
            string[] units = args[4].Split(',');
            DateTime startTime = DateTime.Parse(args[5]);
            DateTime endTime = DateTime.Parse(args[6]);
            ArrayList almid = new ArrayList();
            for (int i = 7; i < args.Length; i++)
                almid.Add(args[i]);

            ClsAlarmlog alarmlog = new ClsAlarmlog();
            ManualResetEvent done = new ManualResetEvent(false);
            // The handler is attached before any search starts, so the end event cannot fire
            // unobserved; setting done releases the wait below.
            alarmlog.onAlarmlogSearchEnd += delegate (ClsAlarmlog.SearchEndArg arg)
            {
                Console.WriteLine("Count: " + arg.Count);
                Console.Write(arg.Result);
                done.Set();
            };

            if (args[0] == "unit")
            {
                alarmlog.SetAlarmInfoXml(data_alm);
                alarmlog.StartSearch(ipaddrs, almid, startTime, endTime, Int32.Parse(units[0]));
            }
            else
            {
                foreach (string unit in units)
                    alarmlog.SetSearchGlobal(ipaddrs, almid, Int32.Parse(unit), data_alm);
                alarmlog.StartSearchGlobal(startTime, endTime);
            }

            done.WaitOne();
            return 0;
        }
    }
}
