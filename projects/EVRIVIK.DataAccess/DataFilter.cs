/*
 * Generic data filter whose DataObject property carries a DataTable of type T.
 */
using System.Linq.Expressions;

namespace EVRIVIK.DataAccess
{
    public class DataFilter<T> : IDataFilter<T>
        where T : System.Data.DataTable, new()
    {
        [NotMapped] public virtual T DataObject { get; set; }
    }
}
