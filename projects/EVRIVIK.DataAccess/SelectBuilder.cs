/*
 * Builds a SELECT or SELECT TOP n list of comma-joined fields, each optionally alias-qualified and
 * renamed.
 */
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public class SelectBuilder : FieldChainBuilder
    {
        public SelectBuilder() : base("SELECT") { }

        public SelectBuilder(int topNRows) : base(string.Format("SELECT TOP {0}", topNRows)) { }

        /// <summary>
        /// ("c", "Name", "N") adds c.Name AS N; an empty alias adds just c.Name.
        /// </summary>
        public void AddField(string strTable, string strField, string strAlias)
        {
            string strExp = FullFieldName(strTable, strField);
            if (!strAlias.IsNullOrEmpty())
                strExp = strExp + " AS " + strAlias;
            AddField(strExp);
        }
    }
}
