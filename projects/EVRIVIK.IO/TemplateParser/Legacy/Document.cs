/*
 * Defines two legacy template elements. Variable resolves a named value from a built-in keyword,
 * an environment variable, an external resolver or configuration, then writes it into the output,
 * optionally formatted or replaced by a default. Repeater renders its child elements once for each
 * detail row reached from the current row through a table name, optionally limited to a row range.
 * Both can write themselves back as template markup through Reconstruct. Repeater's CollectDataSet
 * and ValidateRender pass the detail table, not the incoming one, down to the children.
 */
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    /// <summary>
    /// 表示變數
    /// </summary>
    internal class Variable : ValueElement
    {
        /// <summary>
        /// Variable.Type picks the resolver. Its Reconstruct prefixes are keyword. for System,
        /// system. for Environment, variable. for External, config. for Config_NetFirst and cfg.
        /// for Config_EVRIVIKFirst.
        /// </summary>
        public enum Type { System = 0, Environment, External, Config_NetFirst, Config_EVRIVIKFirst, }
        private Variable.Type m_Type = Variable.Type.System;
        private string m_Name = "";
        private string m_FormatString = "";
        private string m_DefaultValue = "";

        /// <summary>
        /// 定義 Variable
        /// </summary>
        /// <param name="name">名稱</param>
        /// <param name="type">型態</param>
        /// <param name="format">輸出格式</param>
        /// <param name="defaultValue">預設值</param>
        public Variable(string name, Variable.Type type, string format, string defaultValue, bool nested)
            : base(name, format, defaultValue, nested)
        {
            this.m_Name = name;
            this.m_FormatString = format;
            this.m_DefaultValue = defaultValue;
            this.m_Type = type;
        }

        /// <summary>
        /// 解析變數
        /// </summary>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        /// <returns>解析結果</returns>
        public override object ResolveValue(DataRow dr, int rowSequence)
        {
            // tester holds the raw value for every non-System type so that the blank check below
            // can apply to it; System keywords return directly and never fall back to
            // m_DefaultValue.
            object tester = null;
            switch (this.m_Type)
            {
                // TODAY returns today's date at midnight, NOW the current time, and SEQUENCE the
                // rowSequence passed in. Repeater passes positions starting at 1, or 0 when it has
                // no row.
                case Type.System:
                    switch (this.m_Name)
                    {
                        case "TODAY":
                            return DateTime.Today;
                        case "NOW":
                            return DateTime.Now;
                        case "SEQUENCE":
                            return rowSequence;
                        // An unrecognised keyword returns its own name, which Render then writes
                        // in the [@$NAME] form.
                        default:
                            return this.m_Name;
                    }
                case Type.Environment:
                    // GetEnvironmentVariable returns null for an unset variable, which counts as
                    // blank and so falls back to m_DefaultValue below.
                    tester = Environment.GetEnvironmentVariable(this.m_Name);
                    break;
                case Type.External:
                    tester = RootElement.ResolveExternalVariable(dr, rowSequence, this.m_Name);
                    break;
                case Type.Config_NetFirst:
                    // The final argument tells ResolveConfiguration which source to prefer, false
                    // for Config_NetFirst and true for Config_EVRIVIKFirst.
                    tester = RootElement.ResolveConfiguration(dr, rowSequence, this.m_Name, false);
                    break;
                case Type.Config_EVRIVIKFirst:
                    tester = RootElement.ResolveConfiguration(dr, rowSequence, this.m_Name, true);
                    break;
                // An undefined Type value yields null, and Render writes nothing for it.
                default:
                    return null;
            }

            // A blank result from the environment, external or configuration resolvers is replaced
            // by m_DefaultValue.
            if (ObjectValue.Get(tester).IsBlank)
                tester = this.m_DefaultValue;

            return tester;
        }

        /// <summary>
        /// 檢視渲染後結果
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
        {
            var tester = ResolveValue(dr, rowSequence);
            // A null value leaves sb untouched, so the element adds nothing to the output.
            if (tester == null) return;

            switch (m_Type)
            {
                case Type.System:
                    switch (this.m_Name)
                    {
                        case "TODAY":
                        case "NOW":
                            // The cast to DateTime holds because ResolveValue returns a DateTime
                            // for TODAY and NOW.
                            if (this.m_FormatString.Length > 0)
                                sb.Append(((DateTime)tester).ToString(this.m_FormatString));
                            else
                                sb.Append(tester);
                            break;
                        case "SEQUENCE":
                            // SEQUENCE is an int here, so numeric format strings apply. For
                            // example, format "0000" with sequence 7 renders "0007".
                            if (this.m_FormatString.Length > 0)
                                sb.Append(((int)tester).ToString(this.m_FormatString));
                            else
                                sb.Append(tester);
                            break;
                        default:
                            // A keyword named FOO that is not one of the three known keywords
                            // renders literally as "[@$FOO]".
                            sb.Append(string.Format("[@${0}]", tester));
                            break;
                    }
                    break;
                case Type.Environment:
                case Type.External:
                case Type.Config_NetFirst:
                case Type.Config_EVRIVIKFirst:
                    // These types may resolve to any object or to the default string. The value
                    // goes through AssistedObjectValue before the format string is applied.
                    if (this.m_FormatString.Length > 0)
                        sb.Append(AssistedValueExtenders.AssistedObjectValue(tester).ToString(this.m_FormatString));
                    else
                        sb.Append(tester);
                    break;
            }
        }

        /// <summary>
        /// 輸出為文字
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        public override void Reconstruct(StringBuilder sb)
        {
            string prefixName = "";
            string suffixName = "";

            switch (this.m_Type)
            {
                case Type.Environment: prefixName = "system."; break;
                case Type.External: prefixName = "variable."; break;
                case Type.System: prefixName = "keyword."; break;
                case Type.Config_EVRIVIKFirst: prefixName = "cfg."; break;
                case Type.Config_NetFirst: prefixName = "config."; break;
            }

            // For example, an External variable named ID with format "000" and default "0"
            // reconstructs as [@variable.ID{000}~0~].
            string strVariable = string.Format("{0}{1}{2}", prefixName, this.m_Name, suffixName);
            sb.Append("[@").Append(strVariable);

            if (this.m_FormatString.Length > 0)
                sb.Append("{").Append(this.m_FormatString).Append("}");

            if (this.m_DefaultValue.Length > 0)
                sb.Append("~").Append(this.m_DefaultValue).Append("~");

            sb.Append("]");
        }
    }

    /// <summary>
    /// 表示重複運算元素
    /// </summary>
    internal class Repeater : CompositeElement
    {
        /// <summary>
        /// When m_Range is null, Render uses every detail row in its original order.
        /// </summary>
        private DataRowsRange m_Range = null;
        private string m_TableName = "";

        /// <summary>
        /// 定義 Repeater
        /// </summary>
        /// <param name="table">資料表名稱</param>
        /// <param name="range">要重複的資料列範圍，例如 ~3,5~6,9~10,15</param>
        public Repeater(string table, string range)
        {
            this.m_TableName = table;
            this.m_Range = DataRowsRange.ParseRange(range);
        }

        /// <summary>
        /// 檢視渲染後結果
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
        {
            // Without a parent row, the children still render once, with a null row and sequence
            // 0.
            if (dr == null)
            {
                base.ExecuteRender(sb, null, 0);
                return;
            }

            // Looks up the rows of m_TableName that are reached from dr. If none are found, the
            // children render once without a row, as above.
            DataRow[] detailRows = DataSetAssistant.TraverseDataSet(dr, this.m_TableName);

            if (detailRows == null)
            {
                base.ExecuteRender(sb, null, 0);
                return;
            }

            int[] resultRowSequenceList;
            if (this.m_Range != null)
            {
                // Process filters the rows and returns, through resultRowSequenceList, each kept
                // row's index in the unfiltered list, so sequences follow the original order.
                detailRows = this.m_Range.Process(detailRows, out resultRowSequenceList);
            }
            else
            {
                // Without a range, each row's sequence is simply its index.
                resultRowSequenceList = new int[detailRows.Length];
                for (int i = 0; i < resultRowSequenceList.Length; i++) resultRowSequenceList[i] = i;
            }

            int idx = 0;
            foreach (DataRow detailDR in detailRows)
            {
                // Adding 1 makes sequences start at 1. For example, if a range keeps indexes 2 and
                // 4, the rows render with sequences 3 and 5.
                base.ExecuteRender(sb, detailDR, resultRowSequenceList[idx] + 1);
                idx++;
            }
        }

        /// <summary>
        /// 輸出為文字
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        public override void Reconstruct(StringBuilder sb)
        {
            // Writes the opening marker, for example <!--[@@Items]--> for table Items, adding the
            // range in braces when one is set. The closing <!--[/@@Items]--> is written after the
            // body, and each marker is followed by a newline.
            sb.Append("<!--").Append("[@@").Append(m_TableName);

            if (this.m_Range != null)
                sb.Append("{").Append(this.m_Range.Reconstruct()).Append("}");

            sb.Append("]-->").Append(Environment.NewLine);

            #region [ body ]

            base.ExecuteReconstruct(sb);

            #endregion [ body ]

            sb.Append("<!--").Append("[/@@").Append(m_TableName).Append("]-->").Append(Environment.NewLine);
        }

        /// <summary>
        /// 收集需要渲染的 DataSet
        /// </summary>
        /// <param name="dtTgt">需要收集的 DataTable</param>
        public override void CollectDataSet(DataTable dtTgt)
        {
            // A DataTable that belongs to no DataSet gives null here, and then neither this
            // repeater nor its children collect anything.
            DataSet dsTgt = dtTgt.DataSet;

            if (dsTgt != null)
            {
                DataTable dt4Collect = null;
                // An existing table of the same name is reused, so repeaters that name the same
                // table share one collection table; otherwise a new empty table is created and
                // added to the DataSet.
                if (dsTgt.Tables.Contains(m_TableName))
                {
                    dt4Collect = dsTgt.Tables[m_TableName];
                }
                else
                {
                    dt4Collect = new DataTable();
                    dt4Collect.TableName = m_TableName;
                    dsTgt.Tables.Add(dt4Collect);
                }

                // The children collect into the detail table rather than dtTgt, so nested
                // repeaters add their tables to the same DataSet.
                base.CollectDataSet(dt4Collect);
            }
        }

        /// <summary>
        /// 取得是否可進行 Render
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <returns>是否可進行 Render</returns>
        public override bool ValidateRender(DataTable dt)
        {
            // 根據指定名稱找到 DataTable
            DataRelation detailRows = DataSetAssistant.TraverseDataSet(dt, m_TableName);
            // Rendering is not possible when no DataRelation links dt to m_TableName.
            if (detailRows == null)
            {
                return false;
            }

            // 得到 DataTable 的 DataSet
            DataSet ds = dt.DataSet;
            // The relation must also point to a table that is actually present in dt's DataSet.
            if (!ds.Tables.Contains(m_TableName)) return false;

            // The children are validated against the detail table, so nested elements are checked
            // one level deeper.
            return base.ValidateRender(ds.Tables[m_TableName]);
        }
    }
}
