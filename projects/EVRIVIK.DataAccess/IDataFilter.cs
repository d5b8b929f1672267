/*
 * Interface for objects that carry a typed DataTable, exposed through a property marked NotMapped.
 */
using System.Data;



namespace EVRIVIK.DataAccess
{
    public interface IDataFilter<T> where T : DataTable, new()
    {
        [NotMappedAttribute]
        T DataObject
        {
            get;
            set;
        }
    }
}
