namespace ASM970.Lib.XML
{
    //Alarm information XML: <Alarm LogicalID=.. SrcName=.. SrcType=.. SrcDevType=.. SrcLID=../> elements.
    public class ResultDat
    {
        /// <summary>
        /// Program fills this with the whole text of the given file.
        /// </summary>
        public string XmlData;
    }
}
