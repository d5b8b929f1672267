namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Assisted work with data rows retrieved through ODBC
    /// </summary>
    public class OdbcDataRowAssistant
    {
    }
}
