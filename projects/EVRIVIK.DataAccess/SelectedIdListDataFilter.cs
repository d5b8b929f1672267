/*
 * Extends the DataTable-typed filter with a settable list of selected integer ids.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Data;

namespace EVRIVIK.DataAccess
{
    public class SelectedIdListDataFilter<T> : DataFilter<T>
        where T : DataTable, new()
    {
        [NotMapped] public IList<int> SelectedIdList { get; set; }
    }
}
