/*
 * Runs alarm-log searches against a PostgreSQL alarm database on a background thread and reports
 * the result as CSV-like text through the onAlarmlogSearchEnd event. A single search takes an
 * address pair, alarm IDs and a time range through StartSearch. A global search first collects
 * per-unit entries with SetSearchGlobal and then runs them all in sequence through
 * StartSearchGlobal. Each search uses the main address if its status is active, otherwise the sub
 * address, fetches rows with GetAlmData, joins each row to the Alarm element whose LogicalID
 * matches, and appends one text line per match. While isSearching is set, both start methods
 * refuse with -1.
 */
using System;
using System.Net.Sockets;
using System.Linq;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;

namespace ASM970.Lib.AlarmLog
{
    /// <summary>
    /// Holds one unit's parameters for a global search: the two server addresses, the alarm IDs to
    /// query, the unit number used in output formatting and the alarm-definition XML that rows are
    /// matched against.
    /// </summary>
    public class globalClsAlarmLog
    {
        public string mainipaddr;
        public string subipaddr;
        /// <summary>
        /// SetSearchGlobal fills this with a copy of the caller's list, so later changes to that
        /// list don't alter the queued search.
        /// </summary>
        public ArrayList almid;
        public int unit_id;
        public ASM970.Lib.XML.ResultDat data_alm;

        public globalClsAlarmLog()
        {

        }
    }

    public class ClsAlarmlog
    {
        /// <summary>
        /// Alarm definition XML for single searches; SetAlarmInfoXml must set it before
        /// StartSearch, since the worker parses data_alm.XmlData without a null check.
        /// </summary>
        ASM970.Lib.XML.ResultDat data_alm;
       
        private int m_LocalUnitID;
        /// <summary>
        /// Set when a search starts and cleared at the end of the worker; while true, both start
        /// methods return -1 without touching any other field.
        /// </summary>
        private bool isSearching;

        /// <summary>
        /// Index 0 is the main server address and index 1 the fallback; StartSearch keeps the
        /// caller's array itself, not a copy.
        /// </summary>
        private string[] ipaddrs;
        /// <summary>
        /// Stored by reference from the caller; the worker copies it into cpyalmid just before
        /// querying.
        /// </summary>
        private ArrayList almid;
        private DateTime startTime;
        private DateTime endTime;
        private string DBNAME = "ASC970DB";
        private string USER = "TLProcess";
        private string PWD = "<password>";
        /// <summary>
        /// Queue of globalClsAlarmLog entries added by SetSearchGlobal, then enumerated and cleared
        /// by alarmlogQueryRunGlobal.
        /// </summary>
        private ArrayList globalalmid;

        /// <summary>
        /// Raised on the worker thread, not the caller's thread, once per completed search;
        /// handlers that touch thread-bound objects must marshal themselves.
        /// </summary>
        public event onAlarmlogSearchEnd_DLG onAlarmlogSearchEnd;

        /// <summary>
        /// Count is the number of text lines in Result; Result is "" when the single-search connect
        /// fails and stays null when no row matched.
        /// </summary>
        public class SearchEndArg
        {
            public int Count;
            public string Result;
        }

        public delegate void onAlarmlogSearchEnd_DLG(SearchEndArg arg);

        public ClsAlarmlog()
        {
            isSearching = false;
            globalalmid = new ArrayList();
        }

        public void SetAlarmInfoXml(ASM970.Lib.XML.ResultDat _data_alm)
        {
            data_alm = _data_alm;
        }

        /// <summary>
        /// Parameters are stored into fields before the thread starts so the worker reads them;
        /// returns 0 when a thread was started, -1 when a search is already marked running.
        /// </summary>
        public int StartSearch(string[] _ipaddrs, ArrayList _almid, DateTime _startTime, DateTime _endTime, int unit_id)
        {
            if (!isSearching)
            {
                isSearching = true;
                ipaddrs = _ipaddrs;
                almid = _almid;
                startTime = _startTime;
                endTime = _endTime;

                m_LocalUnitID = unit_id;

                Thread thrd_Query = new Thread(new ThreadStart(alarmlogQueryRun));
                thrd_Query.Start();
                return 0;
            }

            return -1;
            
        }

        /// <summary>
        /// Queues one unit for the next global search; _ipaddrs needs at least two entries, main
        /// first and sub second.
        /// </summary>
        public void SetSearchGlobal(string[] _ipaddrs, ArrayList _almid, int unit_id, ASM970.Lib.XML.ResultDat data_alm)
        {

            globalClsAlarmLog clsAlarm = new globalClsAlarmLog();
            clsAlarm.mainipaddr = _ipaddrs[0];
            clsAlarm.subipaddr = _ipaddrs[1];
            clsAlarm.almid = new ArrayList();
            clsAlarm.almid.AddRange(_almid);
            clsAlarm.unit_id = unit_id;
            clsAlarm.data_alm = data_alm;
            globalalmid.Add(clsAlarm);
        }

        /// <summary>
        /// Only sets the time range; the units come from earlier SetSearchGlobal calls. With none
        /// queued, the worker raises the event with Count 0 and Result null.
        /// </summary>
        public int StartSearchGlobal(DateTime _startTime, DateTime _endTime)
        {
            if (!isSearching)
            {
                isSearching = true;
                startTime = _startTime;
                endTime = _endTime;

                Thread thrd_Query = new Thread(new ThreadStart(alarmlogQueryRunGlobal));
                thrd_Query.Start();
                return 0;
            }

            return -1;
            
        }

        
        //In case of triggering event even DBaccess failed.
        //If DB search failed, then announce it with result is "" and count is 0.
        private void alarmlogQueryRun()
        {
            // A new access object per search; it is disposed on both the failure and the success
            // path before any XML parsing.
            Lib.ClsPostgreSQL.ClsPostgreSQLAcc psql = new Lib.ClsPostgreSQL.ClsPostgreSQLAcc();
            String answer = null;
            int count = 0;
            string addr;
            int localid;

            // The main address is used if IsStatusActive reports it active; otherwise the sub
            // address is used without any further check.
            if (psql.IsStatusActive(ipaddrs[0]))
                addr = ipaddrs[0];
            else
                addr = ipaddrs[1];


            psql.DBName = DBNAME;
            psql.ServerIPAddr = addr;
            psql.UserName = USER;
            psql.Password = PWD;

            //try to access DB
            long db_access = psql.PostgreSQLConnect();
            // A negative return means the connection failed; the handler gets Result "" with Count
            // left at 0, and isSearching is cleared so a new search can start.
            if( db_access < 0 )
            {
                //if failed, just announce the failure of accessing DB with "".
                if (onAlarmlogSearchEnd != null)
                {
                    SearchEndArg arg = new SearchEndArg();
                    arg.Result = "";

                    this.onAlarmlogSearchEnd(arg);
                }
                //then finish.
                this.isSearching = false;

                psql.Dispose();
                psql = null;
                return;
            }
            
            // ToArray(typeof(string)) throws InvalidCastException if any alarm ID in the list
            // isn't a string.
            ArrayList cpyalmid = new ArrayList();
            cpyalmid.AddRange(almid);

            ArrayList result;
            ClsPostgreSQL.AlmResult ret;

            psql.GetAlmData((String[])cpyalmid.ToArray(typeof(string)), startTime, endTime, out result);

            // The connection is closed before the XML is parsed, so the database isn't held during
            // the join.
            psql.PostgreSQLDisconnect();
            psql.Dispose();
            psql = null;

            // Parsed anew on every search; every Alarm descendant at any depth is a match
            // candidate.
            XElement xmlAlarmInfo = XElement.Parse(data_alm.XmlData);
            IEnumerable<XElement> AlarmInfo = from node in xmlAlarmInfo.Descendants("Alarm")
                                                select node;

            for (int i = 0; i < result.Count; i++)
            {
                ret = (ClsPostgreSQL.AlmResult)result[i];

                // Scans Alarm elements in document order for the first whose LogicalID equals the
                // row's lalm; the break stops at that match, so each row yields at most one line
                // and rows with no match are dropped.
                for (int j = 0; j < AlarmInfo.Count(); j++)
                {
                    if (ret.lalm.Equals((string)AlarmInfo.ElementAt(j).Attribute("LogicalID")))
                    {
                        // Line layout is date,SrcName,action,devtype plus ",unit+id" when SrcLID
                        // is an integer. For example, date d, name P1, action a, SrcType 0,
                        // SrcDevType 5, SrcLID 42 and unit 3 give "d,P1,a,5,0300042".
                        answer += ret.date; answer += ",";
                        answer += (string)AlarmInfo.ElementAt(j).Attribute("SrcName"); 
                        answer += ",";
                        answer += ret.action;
                        answer += ",";

                        // Every matched element needs a numeric SrcType, as Int32.Parse throws
                        // when it is missing or not a number. SrcType 1 gets device type "99";
                        // other types use SrcDevType, or "99" when that attribute is absent.
                        if (Int32.Parse((string)AlarmInfo.ElementAt(j).Attribute("SrcType")) == 1)
                        {
                            answer += "99";
                        }
                        else
                        {
                            if ((string)AlarmInfo.ElementAt(j).Attribute("SrcDevType") == null)
                                answer += "99";
                            else
                                answer += (string)AlarmInfo.ElementAt(j).Attribute("SrcDevType");
                        }
                        // A missing or non-integer SrcLID leaves the ID field out entirely, so
                        // such lines have one field fewer.
                        if (Int32.TryParse((string)AlarmInfo.ElementAt(j).Attribute("SrcLID"), out localid))
                        {
                            answer += ",";
                            answer += m_LocalUnitID.ToString("D2");
                            answer += localid.ToString("D5");
                        }
                        

                        // count grows once per emitted line and is checked after each row; at 1000
                        // the row scan ends.
                        answer += "\r\n";
                        count++;

                        break;
                    }
                }
                
                //최대 알람로그 1000개만 표시
                if (count >= 1000)
                    break;
                
            }
            
            xmlAlarmInfo = null;
            AlarmInfo = null;

            //announcing that searching is complete.
            if (onAlarmlogSearchEnd != null)
            {
                SearchEndArg arg = new SearchEndArg();
                arg.Count = count;
                arg.Result = answer;

                this.onAlarmlogSearchEnd(arg);
            }

            if (cpyalmid != null)
            {
                cpyalmid.Clear();
                cpyalmid = null;
            }
            if (result != null)
            {
                result.Clear();
                result = null;
            }


            // Cleared only after the handler returns, so a StartSearch issued from inside the
            // handler is refused with -1.
            this.isSearching = false;
        }


        /// <summary>
        /// Processes the queued units in order, appending every unit's lines to one shared answer
        /// and count, then raises the event once for all of them.
        /// </summary>
        private void alarmlogQueryRunGlobal()
        {
            String answer = null;
            int count = 0;
            foreach (globalClsAlarmLog gb in globalalmid)
            {

                Lib.ClsPostgreSQL.ClsPostgreSQLAcc psql = new Lib.ClsPostgreSQL.ClsPostgreSQLAcc();
                string addr;
                int localid;

                if (psql.IsStatusActive(gb.mainipaddr))
                    addr = gb.mainipaddr;
                else
                    addr = gb.subipaddr;


                psql.DBName = DBNAME;
                psql.ServerIPAddr = addr;
                psql.UserName = USER;
                psql.Password = PWD;

                //try to access DB
                long db_access = psql.PostgreSQLConnect();
                // A unit whose connection fails is skipped silently; nothing in the result marks
                // it.
                if (db_access >= 0)
                {

                    ArrayList cpyalmid = new ArrayList();
                    cpyalmid.AddRange(gb.almid);

                    ArrayList result;
                    ClsPostgreSQL.AlmResult ret;

                    psql.GetAlmData((String[])cpyalmid.ToArray(typeof(string)), startTime, endTime, out result);

                    psql.PostgreSQLDisconnect();
                    psql.Dispose();
                    psql = null;

                    XElement xmlAlarmInfo = XElement.Parse(gb.data_alm.XmlData);
                    IEnumerable<XElement> AlarmInfo = from node in xmlAlarmInfo.Descendants("Alarm")
                                                      select node;

                    for (int i = 0; i < result.Count; i++)
                    {
                        ret = (ClsPostgreSQL.AlmResult)result[i];

                        for (int j = 0; j < AlarmInfo.Count(); j++)
                        {
                            if (ret.lalm.Equals((string)AlarmInfo.ElementAt(j).Attribute("LogicalID")))
                            {
                                answer += ret.date; answer += ",";
                                // For SrcType 1, 3, 4 and 6 the name is prefixed with the unit id
                                // and "_"; for example, unit 2 and SrcName T12 give "2_T12".
                                switch (Int32.Parse((string)AlarmInfo.ElementAt(j).Attribute("SrcType")))
                                {
                                    case 1:    //Train
                                    case 3:     //Recovery Train
                                    case 4:     //Ghost Train
                                    case 6:     //Manual Train
                                        answer += gb.unit_id.ToString();    
                                        answer += "_";
                                        break;

                                    default:
                                        break;
                                }
                                answer += (string)AlarmInfo.ElementAt(j).Attribute("SrcName");
                                answer += ",";
                                answer += ret.action;
                                answer += ",";

                                if (Int32.Parse((string)AlarmInfo.ElementAt(j).Attribute("SrcType")) == 1)
                                {
                                    answer += "99";
                                }
                                else
                                {
                                    if ((string)AlarmInfo.ElementAt(j).Attribute("SrcDevType") == null)
                                        answer += "99";
                                    else
                                        answer += (string)AlarmInfo.ElementAt(j).Attribute("SrcDevType");
                                }

                                if (Int32.TryParse((string)AlarmInfo.ElementAt(j).Attribute("SrcLID"), out localid))
                                {


                                    // ID formatting depends on SrcType: the listed 0–70 types get
                                    // SrcLID alone padded to seven digits (42 → "0000042");
                                    // 100–105 get a two-digit unit plus a five-digit id (unit 2,
                                    // 42 → "0200042"); any other type gets no ID field even when
                                    // SrcLID parsed.
                                    switch (Int32.Parse((string)AlarmInfo.ElementAt(j).Attribute("SrcType")))
                                    {
                                        case 0:    //PSD:
                                        case 5:     //CSW:
                                        case 7:     // Cross
                                        case 8:     //PSL
                                        case 9:     //Platfrom
                                        case 50:     //SigS
                                        case 51:     //Sig
                                        case 53:     //DET
                                        case 54:     //WHM
                                        case 55:     //SWM
                                        case 70:     // Sw
                                            answer += ",";
                                            answer += localid.ToString("D7");
                                            break;

                                        case 100:
                                        case 101:
                                        case 102:
                                        case 103:
                                        case 104:
                                        case 105:
                                            answer += ",";
                                            answer += gb.unit_id.ToString("D2");
                                            answer += localid.ToString("D5");
                                            break;

                                        default:
                                            break;
                                    }

                                }


                                answer += "\r\n";
                                count++;

                                break;
                            }
                        }

                        //최대 알람로그 1000개만 표시
                        if (count >= 1000)
                            break;

                    }

                    xmlAlarmInfo = null;
                    AlarmInfo = null;

                    if (cpyalmid != null)
                    {
                        cpyalmid.Clear();
                        cpyalmid = null;
                    }
                    if (result != null)
                    {
                        result.Clear();
                        result = null;
                    }
                    
                }

            }

            //announcing that searching is complete.
            if (onAlarmlogSearchEnd != null)
            {
                SearchEndArg arg = new SearchEndArg();
                arg.Count = count;
                arg.Result = answer;

                this.onAlarmlogSearchEnd(arg);
            }

            this.isSearching = false;

            // Emptying the queue after each run means SetSearchGlobal must be called again for
            // every unit before the next StartSearchGlobal.
            globalalmid.Clear();
        }
    }


}
