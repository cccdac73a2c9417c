namespace ASM970.Lib.ClsPostgreSQL
{
    //One row of the alarm log.
    public class AlmResult
    {
        public string lalm;     //logical alarm id
        /// <summary>
        /// GetAlmData formats this with the invariant culture, so separators never follow the
        /// locale.
        /// </summary>
        public string date;     //yyyy-MM-dd HH:mm:ss
        public string action;
    }
}
