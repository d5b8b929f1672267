namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Assisted work with data rows retrieved through OleDb
    /// </summary>
    public class OleDbDataRowAssistant
    {
    }
}
