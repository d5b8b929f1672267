using System;
using System.Data;

namespace EVRIVIK.Logging.Output
{
    /// <summary>
    /// Typed DataSet of log entries, one LogEntry row per entry, as filled by DataSetWriter and by
    /// XmlWriter.ToDataSet. Every column has a default, so an unset value reads as "" (text),
    /// 0, false or DateTime.MinValue; LevelNumeric reads as -1 (no level).
    /// </summary>
    public class LogData : DataSet
    {
        public LogData()
        {
            DataSetName = "LogData";
            LogEntry = new LogEntryDataTable();
            Tables.Add(LogEntry);
        }

        public LogEntryDataTable LogEntry { get; private set; }

        public class LogEntryDataTable : DataTable
        {
            public LogEntryDataTable() : base("LogEntry")
            {
                Columns.Add("EntryID", typeof(Guid));
                foreach (string name in new[] { "RequestThread", "RequestDate", "RequestTime", "LogStartDate", "LogStartTime", "RequestThreadPrincipal", "RequestThreadIdentity",
                    "Level", "LevelClass", "Category", "Subject", "Details", "ExtraTargets", "ContextType", "ContextRef" })
                    Columns.Add(name, typeof(string)).DefaultValue = "";
                foreach (string name in new[] { "RequestThreadNumeric", "RequestThreadIndex", "LevelNumeric" })
                    Columns.Add(name, typeof(int)).DefaultValue = 0;
                Columns["LevelNumeric"].DefaultValue = -1;
                foreach (string name in new[] { "RequestTick", "RequestCounter" })
                    Columns.Add(name, typeof(long)).DefaultValue = 0L;
                foreach (string name in new[] { "RequestDateTime", "LogStartDateTime" })
                    Columns.Add(name, typeof(DateTime)).DefaultValue = DateTime.MinValue;
                foreach (string name in new[] { "HTMLDetails", "XMLDetails", "EncryptedDetails" })
                    Columns.Add(name, typeof(bool)).DefaultValue = false;
            }

            public int Count { get { return Rows.Count; } }
            public LogEntryRow this[int index] { get { return (LogEntryRow)Rows[index]; } }
            public LogEntryRow NewLogEntryRow() { return (LogEntryRow)NewRow(); }
            public void AddLogEntryRow(LogEntryRow row) { Rows.Add(row); }

            protected override Type GetRowType() { return typeof(LogEntryRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new LogEntryRow(builder); }
        }

        public class LogEntryRow : DataRow
        {
            internal LogEntryRow(DataRowBuilder builder) : base(builder) { }

            private T Get<T>(string column) { return IsNull(column) ? default(T) : (T)this[column]; }

            public Guid EntryID { get { return Get<Guid>("EntryID"); } set { this["EntryID"] = value; } }
            public string RequestThread { get { return Get<string>("RequestThread"); } set { this["RequestThread"] = value; } }
            public int RequestThreadNumeric { get { return Get<int>("RequestThreadNumeric"); } set { this["RequestThreadNumeric"] = value; } }
            public int RequestThreadIndex { get { return Get<int>("RequestThreadIndex"); } set { this["RequestThreadIndex"] = value; } }
            public DateTime RequestDateTime { get { return Get<DateTime>("RequestDateTime"); } set { this["RequestDateTime"] = value; } }
            public string RequestDate { get { return Get<string>("RequestDate"); } set { this["RequestDate"] = value; } }
            public string RequestTime { get { return Get<string>("RequestTime"); } set { this["RequestTime"] = value; } }
            public long RequestTick { get { return Get<long>("RequestTick"); } set { this["RequestTick"] = value; } }
            public long RequestCounter { get { return Get<long>("RequestCounter"); } set { this["RequestCounter"] = value; } }
            public DateTime LogStartDateTime { get { return Get<DateTime>("LogStartDateTime"); } set { this["LogStartDateTime"] = value; } }
            public string LogStartDate { get { return Get<string>("LogStartDate"); } set { this["LogStartDate"] = value; } }
            public string LogStartTime { get { return Get<string>("LogStartTime"); } set { this["LogStartTime"] = value; } }
            public string RequestThreadPrincipal { get { return Get<string>("RequestThreadPrincipal"); } set { this["RequestThreadPrincipal"] = value; } }
            public string RequestThreadIdentity { get { return Get<string>("RequestThreadIdentity"); } set { this["RequestThreadIdentity"] = value; } }
            public string Level { get { return Get<string>("Level"); } set { this["Level"] = value; } }
            public int LevelNumeric { get { return Get<int>("LevelNumeric"); } set { this["LevelNumeric"] = value; } }
            public string LevelClass { get { return Get<string>("LevelClass"); } set { this["LevelClass"] = value; } }
            public string Category { get { return Get<string>("Category"); } set { this["Category"] = value; } }
            public string Subject { get { return Get<string>("Subject"); } set { this["Subject"] = value; } }
            public string Details { get { return Get<string>("Details"); } set { this["Details"] = value; } }
            public bool HTMLDetails { get { return Get<bool>("HTMLDetails"); } set { this["HTMLDetails"] = value; } }
            public bool XMLDetails { get { return Get<bool>("XMLDetails"); } set { this["XMLDetails"] = value; } }
            public bool EncryptedDetails { get { return Get<bool>("EncryptedDetails"); } set { this["EncryptedDetails"] = value; } }
            public string ExtraTargets { get { return Get<string>("ExtraTargets"); } set { this["ExtraTargets"] = value; } }
            public string ContextType { get { return Get<string>("ContextType"); } set { this["ContextType"] = value; } }
            public string ContextRef { get { return Get<string>("ContextRef"); } set { this["ContextRef"] = value; } }
        }
    }
}
