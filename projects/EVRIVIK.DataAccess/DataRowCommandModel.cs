/*
 * Bundles the inputs for a command run against one DataRow: a name-to-command dictionary, a filter
 * that validates rights for that row type, the row itself and a nesting level. A longer form also
 * takes a prefix and two key-name lists. The non-generic class only offers static Create methods,
 * which infer T and TR from the arguments and forward them to the matching generic constructor.
 */
using System.Collections.Generic;
using System.Data;

namespace EVRIVIK.DataAccess
{
    public class DataRowCommandModel
    {
        public static DataRowCommandModel<T, TR> Create<T, TR>(Dictionary<string, string> commands, T baseFilter, TR row, int level = 0) 
            where T : IRightsValidator<TR>
            where TR : DataRow
        {
            return new DataRowCommandModel<T, TR>(commands, baseFilter, row, level);
        }
        public static DataRowCommandModel<T, TR> Create<T, TR>(Dictionary<string, string> commands, T baseFilter, TR row, string prefix, IList<string> keyNames, IList<string> groupKeyNames, int level = 0) 
            where T : IRightsValidator<TR>
            where TR : DataRow
        {
            return new DataRowCommandModel<T, TR>(commands, baseFilter, row, prefix, keyNames, groupKeyNames, level);
        }
    }

    public class DataRowCommandModel<T, TR>
         where T : IRightsValidator<TR>
         where TR : DataRow
    {
        /// <summary>
        /// Short form: Prefix, KeyNames and GroupKeyNames stay null, so consumers of this shape
        /// must tolerate missing key lists. Level defaults to 0.
        /// </summary>
        public DataRowCommandModel(Dictionary<string, string> commands, T baseFilter, TR row, int level = 0)
        {
            Commands = commands;
            BaseFilter = baseFilter;
            Row = row;
            Level = level;
        }
        /// <summary>
        /// Full form used when the row's keys and grouping keys must be known by name, with Prefix
        /// set alongside them.
        /// </summary>
        public DataRowCommandModel(Dictionary<string, string> commands, T baseFilter, TR row, string prefix, IList<string> keyNames, IList<string> groupKeyNames, int level = 0)
        {
            Commands = commands;
            BaseFilter = baseFilter;
            Row = row;
            Level = level;
            Prefix = prefix;
            KeyNames = keyNames;
            GroupKeyNames = groupKeyNames;
        }
        public Dictionary<string, string> Commands { get; set; }
        public T BaseFilter { get; set; }
        public TR Row { get; set; }
        public int Level { get; set; }
        public IList<string> GroupKeyNames { get; set; }
        public IList<string> KeyNames { get; set; }
        public string Prefix { get; set; }
    }
}
