/*
 * Integration tests for the alarm-log search against a live database. Each test reloads fixed
 * alarmlog rows, drives ClsAlarmlog through a unit or global search, waits for its end event and
 * checks the count and text it reports. Server failover is exercised by pairing the reachable
 * address with addresses that have no listener.
 */
using System;
using System.Collections;
using System.Threading;
using ASM970.Lib.AlarmLog;
using ASM970.Lib.XML;
using Npgsql;
using Xunit;

namespace ASM970.Lib.Tests
{
    //Runs against the ASC970DB database on 127.0.0.1 (setup-db.sh); nothing listens on 127.0.0.2 and 127.0.0.3.
    public class ClsAlarmlogTests
    {
        private const string DB = "Host=127.0.0.1;Database=ASC970DB;Username=TLProcess;Password=<password>";
        private const string UP = "127.0.0.1";
        private const string DOWN = "127.0.0.2";

        /// <summary>
        /// Most searches run from here to one hour later.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2001, 2, 3, 10, 0, 0);

        //Source of each alarm: a platform door (SrcType 0), a train (1) and a unit device (100) without SrcDevType.
        private static readonly ResultDat Alarms = new ResultDat
        {
            XmlData = "<AlarmInfo>"
                + "<Alarm LogicalID='9001' SrcName='PSD1' SrcType='0' SrcDevType='12' SrcLID='42'/>"
                + "<Alarm LogicalID='9002' SrcName='TRN7' SrcType='1' SrcDevType='12' SrcLID='7'/>"
                + "<Alarm LogicalID='9003' SrcName='UPS' SrcType='100' SrcLID='5'/>"
                + "</AlarmInfo>"
        };

        //Rows of the search (10:00 to 11:00), one after it and one without an <Alarm>.
        public ClsAlarmlogTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test; deleting
            // the ids first keeps reruns from stacking duplicate rows.
            using (NpgsqlConnection conn = new NpgsqlConnection(DB))
            {
                conn.Open();
                // Four rows fall in the one-hour window. The unit search expects three because
                // 9004 has no <Alarm>, and the noon row for 9001 lies outside the window.
                using (NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM alarmlog WHERE lalm LIKE '900_';"
                    + "INSERT INTO alarmlog VALUES ('9001', '2001-02-03 10:00:00', 'ON'), ('9002', '2001-02-03 10:00:02', 'OFF'),"
                    + " ('9003', '2001-02-03 10:00:01', 'ON'), ('9001', '2001-02-03 12:00:00', 'OFF'), ('9004', '2001-02-03 10:00:00', 'ON')", conn))
                    cmd.ExecuteNonQuery();
            }
        }

        private static ArrayList Ids()
        {
            return new ArrayList { "9001", "9002", "9003", "9004" };
        }

        //Runs start against a fresh ClsAlarmlog and returns the argument of its onAlarmlogSearchEnd.
        private static ClsAlarmlog.SearchEndArg Search(Func<ClsAlarmlog, int> start)
        {
            ClsAlarmlog alarmlog = new ClsAlarmlog();
            ClsAlarmlog.SearchEndArg result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            alarmlog.onAlarmlogSearchEnd += arg => { result = arg; done.Set(); };

            // start must report 0 for an accepted search; the 30-second bound keeps a lost event
            // from hanging the test run.
            Assert.Equal(0, start(alarmlog));
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            return result;
        }

        private static ClsAlarmlog.SearchEndArg UnitSearch(string main, string sub)
        {
            return Search(alarmlog =>
            {
                alarmlog.SetAlarmInfoXml(Alarms);
                return alarmlog.StartSearch(new[] { main, sub }, Ids(), T0, T0.AddHours(1), 3);
            });
        }

        [Fact]
        public void UnitSearch_ReportsEachRowWithItsAlarmOldestFirst()
        {
            ClsAlarmlog.SearchEndArg arg = UnitSearch(UP, DOWN);

            Assert.Equal(3, arg.Count);
            // Rows come out oldest first regardless of alarm id, one per line ending in CRLF.
            Assert.Equal("2001-02-03 10:00:00,PSD1,ON,12,0300042\r\n"
                + "2001-02-03 10:00:01,UPS,ON,99,0300005\r\n"
                + "2001-02-03 10:00:02,TRN7,OFF,99,0300007\r\n", arg.Result);
        }

        [Fact]
        public void UnitSearch_UsesSubServerWhenMainDoesNotAnswer_AndReportsEmptyWhenNeitherDoes()
        {
            // With main down and sub up, the search still finds all three rows. With neither
            // answering, the search still ends, reporting zero rows and empty text.
            Assert.Equal(3, UnitSearch(DOWN, UP).Count);

            ClsAlarmlog.SearchEndArg arg = UnitSearch(DOWN, "127.0.0.3");
            Assert.Equal(0, arg.Count);
            Assert.Equal("", arg.Result);
        }

        [Fact]
        public void GlobalSearch_ReportsEveryUnitInOneEvent_PassingOverUnreachableUnits()
        {
            // Unit 4 has a reachable main and returns three rows, and unit 5 has no reachable
            // server and adds none. Unit 6 reaches its sub but asks only for 9001, adding one row,
            // so a single event reports four rows.
            ClsAlarmlog.SearchEndArg arg = Search(alarmlog =>
            {
                alarmlog.SetSearchGlobal(new[] { UP, DOWN }, Ids(), 4, Alarms);
                alarmlog.SetSearchGlobal(new[] { DOWN, "127.0.0.3" }, Ids(), 5, Alarms);
                alarmlog.SetSearchGlobal(new[] { DOWN, UP }, new ArrayList { "9001" }, 6, Alarms);
                return alarmlog.StartSearchGlobal(T0, T0.AddHours(1));
            });

            Assert.Equal(4, arg.Count);
            // The unit 6 row comes last, after all of unit 4's rows, so the expected text groups
            // rows by unit in the order registered rather than merging them by time.
            Assert.Equal("2001-02-03 10:00:00,PSD1,ON,12,0000042\r\n"
                + "2001-02-03 10:00:01,UPS,ON,99,0400005\r\n"
                + "2001-02-03 10:00:02,4_TRN7,OFF,99\r\n"
                + "2001-02-03 10:00:00,PSD1,ON,12,0000042\r\n", arg.Result);
        }

        [Fact]
        public void StartSearch_RefusesWhileASearchRuns()
        {
            ClsAlarmlog alarmlog = new ClsAlarmlog();
            ManualResetEvent ended = new ManualResetEvent(false);
            ManualResetEvent release = new ManualResetEvent(false);
            // The handler blocks until release is set, so the first search counts as still running
            // while the second calls are made.
            alarmlog.onAlarmlogSearchEnd += arg => { ended.Set(); release.WaitOne(); };
            alarmlog.SetAlarmInfoXml(Alarms);
            string[] ipaddrs = new[] { UP, DOWN };

            Assert.Equal(0, alarmlog.StartSearch(ipaddrs, Ids(), T0, T0, 3));
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal(-1, alarmlog.StartSearch(ipaddrs, Ids(), T0, T0, 3));
            Assert.Equal(-1, alarmlog.StartSearchGlobal(T0, T0));
            release.Set();
        }
    }
}
