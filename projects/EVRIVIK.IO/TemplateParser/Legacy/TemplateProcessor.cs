/*
 * Turns a text template into a tree of elements and renders that tree against one DataRow.
 * TemplateProcessor is the static entry point: it builds a template from a string or file, and it
 * turns plain objects into a DataRow before rendering. TemplateBuilder scans the text with regular
 * expressions for repeater blocks, "[@ ... ]" value tokens and function tokens. It drops any token
 * that lies inside a repeater and sorts the rest by position, then adds plain text, column,
 * variable, function and repeater elements to a composite element in order, recursing into each
 * repeater body. The root TemplateImplementation answers variable, function, column and
 * configuration lookups, preferring a connected resolver, then an event handler, then the
 * inherited default.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using EVRIVIK.Configuration;
using EVRIVIK.Containers;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using System.Text.RegularExpressions;
using EVRIVIK.Instrumentation;


namespace EVRIVIK.IO.TemplateParser.Legacy
{
    /// <summary>
    /// Static facade over TemplateBuilder and ITemplate, so callers never deal with the parser
    /// types directly.
    /// </summary>
    public class TemplateProcessor
    {
        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private TemplateProcessor()
        {
        }

        /// <summary>
        /// Each call parses the text again and returns a new template, so a caller that renders the
        /// same text many times should keep the returned ITemplate.
        /// </summary>
        public static ITemplate Build(string template)
        {
            return TemplateBuilder.Build(template);
        }

        /// <summary>
        /// Reads the whole file with TextIO.FromTextFile and parses it exactly as Build does.
        /// </summary>
        public static ITemplate BuildFromFile(string templateFile)
        {
            return TemplateBuilder.Build(TextIO.FromTextFile(templateFile));
        }

        /// <summary>
        /// Turns the object into a DataRow with DataSetAssistant.ConvertObjectToDataRow, then
        /// renders through the DataRow overload.
        /// </summary>
        public static string Render(ITemplate templ, object obj)
        {
            return Render(templ, DataSetAssistant.ConvertObjectToDataRow(obj));
        }

        /// <summary>
        /// Converts the object first, then falls through to the string/DataRow overload, which
        /// parses the template on every call.
        /// </summary>
        public static string Render(string template, object obj)
        {
            return Render(template, DataSetAssistant.ConvertObjectToDataRow(obj));
        }

        public static string Render(ITemplate templ, DataRow dr)
        {
            return templ.Render(dr);
        }

        /// <summary>
        /// Parses the text into a new template for every call and renders it once.
        /// </summary>
        public static string Render(string template, DataRow dr)
        {
            return Render(Build(template), dr);
        }

        /// <summary>
        /// Gets the column's current value and returns the value to render in its place.
        /// </summary>
        public delegate object PostProcessColumn(DataRow dr, int rowSequence, String strColumn, object strCurrentValue);
        /// <summary>
        /// Signature of the OnResolveExternalVariable event on TemplateImplementation; rowSequence
        /// is the position of the row being rendered.
        /// </summary>
        public delegate Object ResolveExternalVariable(DataRow dr, int rowSequence, string variable);
        /// <summary>
        /// Signature of the OnResolveExternalFunction event; parameters arrive already resolved to
        /// ValueAssistant values, keyed by alias or by a generated _ParamN name.
        /// </summary>
        public delegate Object ResolveExternalFunction(DataRow dr, int rowSequence, string function, ListDictionary<string, ValueAssistant> parameters);
    }

    /// <summary>
    /// Root composite of a parsed template; ParseTemplate adds its children. Each lookup tries the
    /// connected resolver object first, then the matching event, then the inherited implementation.
    /// So connecting a resolver hides any event handlers for that kind of lookup.
    /// </summary>
    internal class TemplateImplementation : CompositeElement, ITemplate
    {
        /// <summary>
        /// Null until the matching Connect method is called; a null resolver sends the lookup on to
        /// the event or the inherited default.
        /// </summary>
        private ITemplateVariable m_ResolveVariable = null;
        private ITemplateFunction m_ResolveFunction = null;
        private ITemplateColumn m_ResolveColumn = null;
        private ITemplateConfig m_ResolveConfig = null;

        /// <summary>
        /// Consulted only while no resolver of the same kind is connected. With several
        /// subscribers, the value of the last handler invoked is the one used.
        /// </summary>
        public event TemplateProcessor.ResolveExternalVariable OnResolveExternalVariable;
        public event TemplateProcessor.ResolveExternalFunction OnResolveExternalFunction;
        public event TemplateProcessor.PostProcessColumn OnPostProcessColumn;

        /// <summary>
        /// The root render starts at rowSequence 0.
        /// </summary>
        public string Render(DataRow dr)
        {
            StringBuilder sb = new StringBuilder();
            Render(sb, dr, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds template text from the parsed elements through the inherited
        /// ExecuteReconstruct.
        /// </summary>
        public string Reconstruct()
        {
            StringBuilder sb = new StringBuilder();
            Reconstruct(sb);
            return sb.ToString();
        }

        #region ITemplate Members

        /// <summary>
        /// Explicit interface member that forwards to the inherited ValidateRender.
        /// </summary>
        bool ITemplate.ValidateRender(DataTable dt)
        {
            return base.ValidateRender(dt);
        }

        /// <summary>
        /// Each get builds a new DataSet holding one empty table named "Table1", then lets the
        /// element tree add what it needs to that table through CollectDataSet. Element's default
        /// CollectDataSet adds nothing.
        /// </summary>
        public DataSet RequiredByRender
        {
            get
            {
                DataSet ds = new DataSet();
                DataTable dtTgt = new DataTable();
                dtTgt.TableName = "Table1";
                ds.Tables.Add(dtTgt);
                this.CollectDataSet(dtTgt);
                return ds;
            }
        }

        /// <summary>
        /// Replaces any previous variable resolver; passing null sends variable lookups back to the
        /// event or the default.
        /// </summary>
        public void ConnectVariableResolver(ITemplateVariable resolver)
        {
            m_ResolveVariable = resolver;
        }

        public void ConnectFunctionResolver(ITemplateFunction resolver)
        {
            m_ResolveFunction = resolver;
        }

        public void ConnectColumnResolver(ITemplateColumn resolver)
        {
            m_ResolveColumn = resolver;
        }

        public void ConnectConfigResolver(ITemplateConfig resolver)
        {
            m_ResolveConfig = resolver;
        }

        public ITemplateVariable VariableResolver
        {
            get
            {
                return m_ResolveVariable;
            }
        }

        public ITemplateFunction FunctionResolver
        {
            get
            {
                return m_ResolveFunction;
            }
        }

        public ITemplateColumn ColumnResolver
        {
            get
            {
                return m_ResolveColumn;
            }
        }

        public ITemplateConfig ConfigResolver
        {
            get
            {
                return m_ResolveConfig;
            }
        }

        #endregion

        /// <summary>
        /// Null when no config resolver is connected; otherwise each access asks the resolver again
        /// rather than keeping the node.
        /// </summary>
        public ConfigurationNode Config
        {
            get
            {
                if (m_ResolveConfig == null)
                    return null;
                return m_ResolveConfig.ResolveConfig();
            }
        }

        /// <summary>
        /// Root rendering is done entirely by the inherited ExecuteRender over the child elements.
        /// </summary>
        public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
        {
            base.ExecuteRender(sb, dr, rowSequence);
        }

        public override void Reconstruct(StringBuilder sb)
        {
            base.ExecuteReconstruct(sb);
        }

        /// <summary>
        /// With a resolver connected, its answer is returned even when it is null; the event and
        /// the default are not tried.
        /// </summary>
        internal override object ResolveExternalVariable(DataRow dr, int rowSequence, string variable)
        {
            if (m_ResolveVariable != null)
                return m_ResolveVariable.ResolveExternalVariable(dr, rowSequence, variable);
            if (OnResolveExternalVariable != null)
                return OnResolveExternalVariable(dr, rowSequence, variable);
            else
                return base.ResolveExternalVariable(dr, rowSequence, variable);
        }

        /// <summary>
        /// Same precedence as variables: resolver, then event, then inherited default, with no
        /// fallback when an earlier step returns null.
        /// </summary>
        internal override object ResolveExternalFunction(DataRow dr, int rowSequence, string function, ListDictionary<string, ValueAssistant> parameters)
        {
            if (m_ResolveFunction != null)
                return m_ResolveFunction.ResolveExternalFunction(dr, rowSequence, function, parameters);
            if (OnResolveExternalFunction != null)
                return OnResolveExternalFunction(dr, rowSequence, function, parameters);
            else
                return base.ResolveExternalFunction(dr, rowSequence, function, parameters);
        }

        /// <summary>
        /// When neither resolver nor event is present, the inherited implementation decides the
        /// value; Element's version returns the current value unchanged.
        /// </summary>
        internal override object PostProcessColumn(DataRow dr, int rowSequence, string strColumn, object objCurrentValue)
        {
            if (m_ResolveColumn != null)
                return m_ResolveColumn.PostProcessColumn(dr, rowSequence, strColumn, objCurrentValue);
            if (OnPostProcessColumn != null)
                return OnPostProcessColumn(dr, rowSequence, strColumn, objCurrentValue);
            else
                return base.PostProcessColumn(dr, rowSequence, strColumn, objCurrentValue);
        }

        /// <summary>
        /// The flag only changes the order in which the two sources are handed to
        /// ValueAssistant.Coalesce. For example, with bEVRIVIKFirst true the EVRIVIK node value is
        /// offered first and AppSettings second; with false the order is reversed.
        /// </summary>
        internal override object ResolveConfiguration(DataRow dr, int rowSequence, string key, bool bEVRIVIKFirst)
        {
            ConfigurationNode cn = this.Config;
            // A missing EVRIVIK configuration counts as a null value, so the coalesce still falls
            // back to AppSettings.
            ValueAssistant vaEVRIVIK = (cn == null) ? (ValueAssistant)new NullValue() : cn[key];
            // AppSettings is read whichever way the flag is set.
            ValueAssistant vaDotNet = ConfigurationFactory.AppSettings[key];
            // bEVRIVIKFirst only picks which source wins when both are set. Whichever is null or
            // empty loses to the other.
            if (bEVRIVIKFirst == false)
                return ValueAssistant.Coalesce(vaDotNet, vaEVRIVIK);
            else
                return ValueAssistant.Coalesce(vaEVRIVIK, vaDotNet);
        }
    }

    /// <summary>
    /// Regex-driven parser that turns template text into elements. The compiled patterns live in
    /// static fields, are built on first use and are shared by all later Build calls.
    /// </summary>
    internal class TemplateBuilder
    {
        /// <summary>
        /// Inclusive character span [PosBegin, PosEnd] in the text being parsed. CompareTo orders
        /// spans by PosBegin alone, which is what the Sort in ParseTemplate relies on. Comparing
        /// with any other type throws ApplicationException.
        /// </summary>
        private class SubstitutePosition : IComparable
        {
            internal int PosBegin = 0;
            internal int PosEnd = 0;
            #region IComparable Members

            public int CompareTo(object obj)
            {
                SubstitutePosition sp = obj as SubstitutePosition;
                if (sp == null)
                    throw new ApplicationException("Cannot compare to objects other than SubstitutePosition");

                return this.PosBegin.CompareTo(sp.PosBegin);
            }
            #endregion

            /// <summary>
            /// Both ends are inclusive, so a span equal to the container counts as inside. For
            /// example, 5..10 is inside 5..10, but 4..10 is not inside 5..12.
            /// </summary>
            internal bool IsInsideOf(SubstitutePosition sp)
            {
                return this.PosBegin >= sp.PosBegin && this.PosEnd <= sp.PosEnd;
            }
        }

        /// <summary>
        /// Expression holds the name or literal text. FormatString and DefaultValue are stored with
        /// their outer "{...}" and "&lt;...&gt;" removed, or stay empty when absent.
        /// </summary>
        private class ValueSubstitute : SubstitutePosition
        {
            internal string Expression = "";
            internal string FormatString = "";
            internal string DefaultValue = "";
        }

        /// <summary>
        /// This and the next three subclasses only give Expression a name that fits their kind;
        /// ParseTemplate chooses the element type by which subclass it sees.
        /// </summary>
        private class ConstantSubstitute : ValueSubstitute
        {
            internal string Constant
            {
                get { return this.Expression; }
            }
        }

        private class ColumnSubstitute : ValueSubstitute
        {
            internal string ColumnName
            {
                get { return this.Expression; }
            }
        }

        private class VariableSubstitute : ValueSubstitute
        {
            internal Variable.Type Type;
            internal string Name
            {
                get { return this.Expression; }
            }
        }

        /// <summary>
        /// TypeName comes from an optional "Class::" prefix. Parameters keep insertion order, and
        /// ParseTemplate walks them through KeysAsAdded in that order.
        /// </summary>
        private class FunctionSubstitute : ValueSubstitute
        {
            internal string Name
            {
                get { return this.Expression; }
            }
            internal string TypeName = "";
            internal ListDictionary<string, ValueSubstitute> Parameters = new ListDictionary<string, ValueSubstitute>();
        }

        /// <summary>
        /// TableName is the marker tag, Range is the raw text between braces after the opening
        /// marker (empty when absent), and RawText is the body between the two markers.
        /// </summary>
        private class RepeaterSubstitute : SubstitutePosition
        {
            internal string TableName = "";
            internal string Range = "";
            internal string RawText = "";
        }

        /// <summary>
        /// Carries a condition and the raw text of each block. For SELECT, BlockCodes[i] is paired
        /// with RawTextBlocks[i] by index, so both arrays must have the same length.
        /// </summary>
        private class BranchSubstitute : SubstitutePosition
        {
            //Condition is column?
            internal bool IsColumn = false;
            //If Condition is external variable, the type specified.
            internal Variable.Type VariableType;

            internal BranchStatement.Type BranchType = BranchStatement.Type.IF;

            //select branch code blocks
            internal string[] BlockCodes;

            //raw text in IF/ELSEIF/ELSE/SWITCH/CASE 
            internal string[] RawTextBlocks;

            internal string Condition = "";
        }

        /// <summary>
        /// Lazily built caches, one per pattern. s_RGVariablesAsParams holds the unwrapped variant
        /// that is matched against single function parameter values.
        /// </summary>
        private static RegexAssistant s_RGRepeaters = null;
        private static RegexAssistant s_RGMainBranchRecognition = null;
        private static RegexAssistant s_RGVariables = null;
        private static RegexAssistant s_RGFunctions = null;
        private static RegexAssistant s_RGVariablesAsParams = null;

        #region Regular Expression Definition
        /// <summary>
        /// Accepts a bare name of letters, digits, underscore, space or hyphen as a column. It is
        /// spliced into constDataValuePattern only when direct column names are allowed.
        /// </summary>
        private const string constDataValuePatternLegacyPortion = @"
    (
        (?<row>
        ([0-9A-Za-z_\x20\-])+
        )
    )
    |
";
        /// <summary>
        /// The prefix decides the kind. "this." or "row." gives a column path of dotted segments,
        /// each of which may carry a single-digit index such as "Orders[0].Amount". "$" or "key."
        /// gives a system variable, "$$" or "var." an external one, "$name$" or "sys." an
        /// environment value, "cfg." EVRIVIK config, and "config." .NET config. "$$x" fails the
        /// single "$" branch, because a name must start with a letter or underscore, and then
        /// matches varExt.
        /// </summary>
        private const string constDataValuePattern = @"
(
$$$LEGACY_PORTION$$$
    (
        ((this|row)\.)
        (?<row>
        ([0-9A-Za-z_\x20\-]+(\[[0-9]\])?\.)*
        ([0-9A-Za-z_\x20\-])+
        )
    )
    |
    (
        ((\$)|(key(word)?\.))
        (?<varSystem>([A-Za-z_][A-Za-z_0-9\x20\-\.]*))
    )
    |
    (
        ((\$\$)|(var(iable)?\.))
        (?<varExt>([A-Za-z_][A-Za-z_0-9\x20\-\.]*))
    )
    |
    (
        \$
        (?<varEnv>([A-Za-z_][A-Za-z_0-9\x20\-\.]*))
        \$
    )
    |
    (
        sys(tem)?\.
        (?<varEnv>([A-Za-z_][A-Za-z_0-9\x20\-\.]*))
    )
    |
    (
        cfg\.
        (?<varCfgEVRIVIK>([A-Za-z_][A-Za-z_0-9\x20\-\.]*))
    )
    |
    (
        config\.
        (?<varCfgNet>([A-Za-z_][A-Za-z_0-9\x20\-\.]*))
    )
) 
";
#endregion

#region Data Value Sharable Portion
        /// <summary>
        /// Balancing groups: DEPTH is pushed on every inner "{" or "&lt;" and popped on its closer,
        /// and (?(DEPTH)(?!)) fails unless all are closed. Nested braces in a format, such as
        /// "{{0}}", therefore stay inside one format group. The loops are lazy, so a group ends at
        /// the first closer that ends its token, not at a later token's on the same line.
        /// </summary>
        private const string constValueElementPattern = @"
(?<format>\{
(?>
\{(?<DEPTH>) |
\}(?<-DEPTH>) |
.?
)*?
(?(DEPTH)(?!))
\})?

(?<default_value>\<
(?>
\<(?<DEPTH>) |
\>(?<-DEPTH>) |
.?
)*?
(?(DEPTH)(?!))
\>)?
";
#endregion

        #region Function Pattern
         /// <summary>
         /// Matches "func." or "function.", an optional dotted "Class::" prefix, a name, and the
         /// raw parameter text between the parentheses; GetFunctions splits that text later.
         /// </summary>
         private const string constFunctionPattern =
    @"
(
func(tion)?\.
((?<Class>[A-Za-z0-9_\+\.]+)\:\:)?
(?<Name>[A-Za-z_]([A-Za-z0-9]*)?)
\(
(?<Parameters>(.*?))
\)
)
";
#endregion

        #region public methods
        /// <summary>
        /// Each call creates a new root and fills it; the static regex caches are the only state
        /// kept between calls.
        /// </summary>
        public static TemplateImplementation Build(string template)
        {
            TemplateImplementation templImpl = new TemplateImplementation();
            ParseTemplate(template, templImpl);
            return templImpl;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Finds repeater blocks. Multiline makes ^ and $ work per line, so the opening and closing
        /// markers must each sit alone on their own line. \k&lt;tag&gt; ties the closer to the
        /// opener's tag, and the lazy body ends at the first matching closer. Other repeaters
        /// inside the body stay in RawText and are found when the body is parsed recursively.
        /// </summary>
        private static List<SubstitutePosition> GetRepeaters(string template)
        {
            List<SubstitutePosition> lst = new List<SubstitutePosition>();

            const string constRepeaterPattern =
            @"^\s*<!--\s*\[@@(?<tag>([A-Za-z_][A-Za-z_0-9\x20]*))\]\s*(\{(?<range>.*)\})?\s*-->\s*$(?<text>(.*\n)*?)\s*<!--\s*\[/@@\k<tag>\]\s*-->\s*$";

            //<!--[@@Pickup]{*}-->

            //<!--[/@@Pickup]-->

            if (s_RGRepeaters == null)
                s_RGRepeaters = new RegexAssistant(constRepeaterPattern, RegexOptions.Multiline);

            MatchCollection mc = s_RGRepeaters.Matches(template);

            foreach (Match m in mc)
            {
                RepeaterSubstitute rs = new RepeaterSubstitute();
                rs.PosBegin = m.Index;
                // PosEnd is inclusive; for example, a match at index 10 with length 50 gives
                // PosEnd 59.
                rs.PosEnd = m.Index + m.Length - 1;

                Group g1 = m.Groups["tag"];
                // The pattern cannot match without a tag, so the capture is always present.
                Instrumentation.Logic.Assert(g1 != null && g1.Captures.Count > 0);
                rs.TableName = g1.Captures[0].Value;

                Group g2 = m.Groups["text"];
                if (g2 != null && g2.Captures.Count > 0)
                    rs.RawText = g2.Captures[0].Value;

                Group g3 = m.Groups["range"];
                if (g3 != null && g3.Captures.Count > 0)
                    rs.Range = g3.Captures[0].Value;

                lst.Add(rs);
            }

            return lst;
        }

        private static List<SubstitutePosition> GetBranches(string template)
        {
            List<SubstitutePosition> lst = new List<SubstitutePosition>();


            return lst;
        }

        private static string ColumnsPattern(bool nested, bool supportDirectColumnName)
        {
            string raw = constDataValuePattern.Replace("$$$LEGACY_PORTION$$$", (supportDirectColumnName?constDataValuePatternLegacyPortion:""));
            if (nested)
                return raw;
            else
                return "\\[@ \n" + raw + "\n" + constValueElementPattern + "\n\\]";
        }

        /// <summary>
        /// Uses the wrapped pattern with bare column names allowed; the cache is built from it on
        /// first call.
        /// </summary>
        private static List<SubstitutePosition> GetColumns(string template)
        {
            List<SubstitutePosition> lst = new List<SubstitutePosition>(); ;
            string  constDataValuePatternGeneral = ColumnsPattern(false, true);

            if (s_RGVariables == null)
                s_RGVariables = new RegexAssistant(constDataValuePatternGeneral);

            foreach (Match m in s_RGVariables.Matches(template))
            {
                ValueSubstitute vs = BuildValueSubstitute(m);
                lst.Add(vs);
            }

            return lst;
        }

        /// <summary>
        /// Expects a match from one of the ColumnsPattern regexes, whose groups decide whether a
        /// column or a variable substitute is built.
        /// </summary>
        private static ValueSubstitute BuildValueSubstitute(Match m)
        {
            ValueSubstitute vs = null;
            Group g = null;

            Group gColumn = m.Groups["row"];
            Group gSystemVar = m.Groups["varSystem"];
            Group gSysEnvVar = m.Groups["varEnv"];
            Group gExtVar = m.Groups["varExt"];
            Group gCfgEVRIVIKVar = m.Groups["varCfgEVRIVIK"];
            Group gCfgNetVar = m.Groups["varCfgNet"];

            // Only one alternation branch of the pattern can succeed, so exactly one of these
            // groups holds the name. The prefix decides the kind: "row."/"this." is a column, "$"
            // or "key." is system, "$$" or "var." is external, "$x$" or "sys." is environment,
            // "cfg." is EVRIVIK config first, and "config." is .NET config first.
            if (gColumn.Success)
            {
                vs = new ColumnSubstitute();
                g = gColumn;
            }
            else if (gSystemVar.Success)
            {
                vs = new VariableSubstitute(); ;
                ((VariableSubstitute)vs).Type = Variable.Type.System;
                g = gSystemVar;
            }
            else if (gSysEnvVar.Success)
            {
                vs = new VariableSubstitute(); ;
                ((VariableSubstitute)vs).Type = Variable.Type.Environment;
                g = gSysEnvVar;
            }
            else if (gExtVar.Success)
            {
                vs = new VariableSubstitute(); ;
                ((VariableSubstitute)vs).Type = Variable.Type.External;
                g = gExtVar;
            }
            else if (gCfgNetVar.Success)
            {
                vs = new VariableSubstitute(); ;
                ((VariableSubstitute)vs).Type = Variable.Type.Config_NetFirst;
                g = gCfgNetVar;
            }
            else if (gCfgEVRIVIKVar.Success)
            {
                vs = new VariableSubstitute(); ;
                ((VariableSubstitute)vs).Type = Variable.Type.Config_EVRIVIKFirst;
                g = gCfgEVRIVIKVar;
            }

            // The span covers the whole token, including "[@" and "]", so ParseTemplate removes
            // the token text entirely.
            vs.PosBegin = m.Index;
            vs.PosEnd = m.Index + m.Length - 1;

            // The name is taken without its prefix; for example "row.Customer.Name" gives
            // "Customer.Name".
            vs.Expression = g.Captures[0].Value;

            // The format group includes its outer braces and exactly one is removed from each end,
            // so "{{0}}" becomes "{0}" and "{0:N2}" becomes "0:N2".
            Group gf = m.Groups["format"];
            if (gf.Success)
            {
                vs.FormatString = gf.Captures[0].Value;
                if (vs.FormatString.StartsWith("{"))
                    vs.FormatString = vs.FormatString.SafeSubstring(1);
                if (vs.FormatString.EndsWith("}"))
                    vs.FormatString = vs.FormatString.Left(vs.FormatString.Length - 1);
            }
            // The default value is trimmed the same way, so "<n/a>" becomes "n/a".
            Group gd = m.Groups["default_value"];
            if (gd.Success)
            {
                vs.DefaultValue = gd.Captures[0].Value;
                if (vs.DefaultValue.StartsWith("<"))
                    vs.DefaultValue = vs.DefaultValue.SafeSubstring(1);
                if (vs.DefaultValue.EndsWith(">"))
                    vs.DefaultValue = vs.DefaultValue.Left(vs.DefaultValue.Length - 1);
            }
            return vs;
        }

        /// <summary>
        /// Wraps the function pattern in the same "[@ ... ]" frame and optional format/default
        /// groups as value tokens.
        /// </summary>
        private static string FunctionsPattern()
        {
            return "\\[@ \n" + constFunctionPattern + "\n" + constValueElementPattern + "\n\\]";
        }

        /// <summary>
        /// Each parameter item is split on "=". A single part is an unnamed value and gets the name
        /// _Param followed by the count of parameters already stored plus one. So with "a=x"
        /// already stored, the next unnamed item becomes _Param2. With two or more parts, the first
        /// is the alias and the second is the value.
        /// </summary>
        private static List<SubstitutePosition> GetFunctions(string template)
        {
            List<SubstitutePosition> lst = new List<SubstitutePosition>();

            if (s_RGFunctions == null)
                s_RGFunctions = new RegexAssistant(FunctionsPattern());
            if (s_RGVariablesAsParams == null)
                s_RGVariablesAsParams = new RegexAssistant(ColumnsPattern(true, false), true);

            MatchCollection mc = s_RGFunctions.Matches(template);

            foreach (Match m in mc)
            {
                FunctionSubstitute fs = new FunctionSubstitute();

                fs.PosBegin = m.Index;
                fs.PosEnd = m.Index + m.Length - 1;

                Group gc = m.Groups["Class"];
                if (gc.Success)
                {
                    fs.TypeName = gc.Captures[0].Value;
                }

                Group gn = m.Groups["Name"];
                if (gn.Success)
                {
                    fs.Expression = gn.Captures[0].Value;
                }

                Group gp = m.Groups["Parameters"];
                if (gp.Success)
                {
                    string pp = gp.Captures[0].Value;
                    if (pp.IsNotEmpty())
                    {
                        foreach (string st in pp.Split(",;|"))
                        {
                            string[] kv = st.Split("=");
                            string pName = "";
                            string pValue = "";
                            if (kv.Length == 1)  //No Alias Name case
                            {
                                pName = string.Format("_Param{0}", fs.Parameters.Count + 1);
                                pValue = kv[0];
                            }
                            else //With Alias name case
                            {
                                pName = kv[0];
                                pValue = kv[1];
                            }

                            ValueSubstitute vs = null;

                            // A value matching the nested pattern, such as "row.Id" or "$$User",
                            // becomes a column or variable. Anything else, including a bare word,
                            // is kept as a constant with its text unchanged, because the legacy
                            // bare-name branch is left out of this pattern.
                            Match mCol = s_RGVariablesAsParams.Match(pValue);

                            if (mCol.Success)
                                vs = TemplateBuilder.BuildValueSubstitute(mCol);
                            else
                            {
                                vs = new ConstantSubstitute();
                                vs.Expression = pValue;
                            }
                            fs.Parameters.Add(pName, vs);
                        }
                    }
                }
                Group gf = m.Groups["format"];
                if (gf.Success)
                {
                    fs.FormatString = gf.Captures[0].Value;
                    if (fs.FormatString.StartsWith("{"))
                        fs.FormatString = fs.FormatString.SafeSubstring(1);
                    if (fs.FormatString.EndsWith("}"))
                        fs.FormatString = fs.FormatString.Left(fs.FormatString.Length - 1);
                }
                Group gdflt = m.Groups["default_value"];
                if (gdflt.Success)
                {
                    fs.DefaultValue = gdflt.Captures[0].Value;
                    if (fs.DefaultValue.StartsWith("<"))
                        fs.DefaultValue = fs.DefaultValue.SafeSubstring(1);
                    if (fs.DefaultValue.EndsWith(">"))
                        fs.DefaultValue = fs.DefaultValue.Left(fs.DefaultValue.Length - 1);
                }
                lst.Add(fs);
            }
            return lst;
        }

        /// <summary>
        /// Removes, in place, every block that lies inside any container. The index advances only
        /// when nothing is removed, so the element that shifts into slot i is still checked. A null
        /// or empty list on either side leaves lstBlocks untouched.
        /// </summary>
        private static void RemoveBlocksInsideContainers(List<SubstitutePosition> lstBlocks, List<SubstitutePosition> lstContainers)
        {
            //Remove block who is enclosed in Container.

            if (lstContainers.IsNullOrEmpty(false))
                return;

            if (lstBlocks.IsNullOrEmpty(false))
                return;

            for (int i = 0; i < lstBlocks.Count;)
            {
                SubstitutePosition spBlock = lstBlocks[i];
                bool shouldRemove = false;

                foreach (SubstitutePosition spContainer in lstContainers)
                {
                    if (spBlock.IsInsideOf(spContainer))
                    {
                        shouldRemove = true;
                        break;
                    }
                }

                if (shouldRemove)
                    lstBlocks.RemoveAt(i);
                else
                    i++;
            }
        }

        private static void ParseTemplate(string template, CompositeElement ce)
        {
            //Stripping leading CRLF at current layer. The objective of this is to reduce the 
            //number of empty lines in the generated text.  With this pre-processing,
            //source text like the folowing:
            //      xyz
            //      <!--[@@AAA^1]-->
            //      BBB
            //      <!--[@@AAA]-->
            //will render to (exclosed by SquaredBrackets, [] is treated as EmptySpace) :
            //      [xyz
            //      ]BBB
            // 
            // because we strip CR/LF following the first XML Repeat marker.
            // the CR/LF following the closing <!--[@@AAA]--> is not stripped out.
            // Thus, this method is designed to strip out the CRLF following each beginning XML Tag.

            if (ce != null && !(ce is TemplateImplementation))
            {
                // Only nested composites such as repeater bodies lose one leading "\r\n" or "\n";
                // the root template keeps its first line break.
                if (template.StartsWith("\r\n"))
                    template = template.SafeSubstring(2);
                else if (template.StartsWith("\n"))
                    template = template.SafeSubstring(1);
            }

            // Each scanner runs independently over the same text, so their spans can overlap until
            // the removal steps below settle which ones survive.
            List<SubstitutePosition> lstRepeaters = GetRepeaters(template);
            List<SubstitutePosition> lstVariables = GetColumns(template);
            List<SubstitutePosition> lstBranches = GetBranches(template);
            List<SubstitutePosition> lstFunctions = GetFunctions(template);
            List<SubstitutePosition> lstContainers = new List<SubstitutePosition>();

            //First, remove repeaters and branches nested inside each other
            RemoveBlocksInsideContainers(lstRepeaters, lstBranches);
            RemoveBlocksInsideContainers(lstBranches, lstRepeaters);

            lstContainers.AddRange(lstRepeaters);
            lstContainers.AddRange(lstBranches);

            //Second, remove variables and functions inside containers
            RemoveBlocksInsideContainers(lstVariables, lstContainers);
            RemoveBlocksInsideContainers(lstFunctions, lstContainers);

            lstContainers.AddRange(lstVariables);
            lstContainers.AddRange(lstFunctions);

            // Every span left is now top-level, and sorting by start position lets one
            // left-to-right pass rebuild the text.
            lstContainers.Sort();

            // iStart is the first character not yet emitted. For example, in "Hi [@row.Name]!" the
            // token spans 3..13, so "Hi " (0..2) is added, then the column, then iStart becomes 14
            // and the trailing "!" is added after the loop.
            int iStart = 0;
            int iEnd = -1;

            // Set after a repeater or branch and passed only to the next SimpleText, then reset.
            bool bSkipLeadingCRLF = false;
            foreach (SubstitutePosition sp in lstContainers)
            {
                iEnd = sp.PosBegin - 1;
                // A token at the very start, or right after another token, still adds a
                // SimpleText, holding an empty string.
                ce.AddElement(new SimpleText(template.Substring(iStart, iEnd - iStart + 1), bSkipLeadingCRLF));
                bSkipLeadingCRLF = false;

                if (sp is ColumnSubstitute)
                {
                    ColumnSubstitute cs = (ColumnSubstitute)sp;
                    // Top-level columns and variables pass false as the last argument, while
                    // function parameter elements pass true and carry no format or default.
                    ce.AddElement(new Column(cs.ColumnName, cs.FormatString, cs.DefaultValue, false));
                }
                else if (sp is VariableSubstitute)
                {
                    VariableSubstitute vs = (VariableSubstitute)sp;
                    ce.AddElement(new Variable(vs.Name, vs.Type, vs.FormatString, vs.DefaultValue, false));
                }
                else if (sp is FunctionSubstitute)
                {
                    FunctionSubstitute fs = (FunctionSubstitute)sp;

                    // Stays null when the function has no parameters, and Function receives null.
                    ListDictionary<string, ValueElement> ParentParameters = null;
                    if (fs.Parameters.IsNotEmpty(false))
                    {
                        ParentParameters = new ListDictionary<string, ValueElement>();
                        foreach (string pName in fs.Parameters.KeysAsAdded)
                        {
                            ValueElement ve = null;
                            ValueSubstitute vs = fs.Parameters[pName];
                            // Parameters come from GetFunctions, which only produces column,
                            // variable or constant substitutes, so each parameter maps to one
                            // element of the same kind.
                            if (vs is ColumnSubstitute)
                                ve = new Column(((ColumnSubstitute)vs).ColumnName, "", "", true);
                            else if (vs is VariableSubstitute)
                            {
                                VariableSubstitute vv = (VariableSubstitute)vs;
                                ve = new Variable(vv.Name, vv.Type, "", "", true);
                            }
                            else if (vs is ConstantSubstitute)
                                ve = new Constant(((ConstantSubstitute)vs).Constant);
                            //Did not support Functions as parameter yet
                            ParentParameters.Add(pName, ve);
                        }
                    }
                    ce.AddElement(new Function(fs.TypeName, fs.Name, ParentParameters, fs.FormatString, fs.DefaultValue));
                }
                else if (sp is RepeaterSubstitute)
                {
                    // The repeater is added first and then filled by parsing its body with itself
                    // as the target composite, so tokens and repeaters inside the body become its
                    // children.
                    RepeaterSubstitute rs = (RepeaterSubstitute)sp;
                    Repeater rpr = new Repeater(rs.TableName, rs.Range);
                    ce.AddElement(rpr);
                    ParseTemplate(rs.RawText, rpr);
                    bSkipLeadingCRLF = true;
                }
                else if (sp is BranchSubstitute)
                {
                    BranchSubstitute bs = (BranchSubstitute)sp;

                    if (bs.RawTextBlocks.IsNotEmpty(false))
                    {
                        ValueElement ve = (bs.IsColumn) ?
                            (ValueElement)new Column(bs.Condition, "", "", false)
                            : (ValueElement)new Variable(bs.Condition, bs.VariableType, "", "", false);

                        BranchStatement bst = null;

                        List<BranchStatement.Branch> branches = new List<BranchStatement.Branch>();
                        foreach (string nested in bs.RawTextBlocks)
                        {
                            BranchStatement.Branch b = new BranchStatement.Branch();
                            ParseTemplate(nested, b);
                        }

                        // IF uses the first block, IFELSE the first two, CHOICE all of them, and
                        // SELECT pairs each block code with its block by index.
                        if (bs.BranchType == BranchStatement.Type.IF)
                        {
                            IfStatement st = new IfStatement(ve);
                            st.ConstructIF(branches[0]);
                            bst = st;
                        }
                        else if (bs.BranchType == BranchStatement.Type.IFELSE)
                        {
                            IfStatement st = new IfStatement(ve);
                            st.ConstructIFELSE(branches[0], branches[1]);
                            bst = st;
                        }
                        else if (bs.BranchType == BranchStatement.Type.CHOICE)
                        {
                            ChoiceStatement st = new ChoiceStatement(ve);
                            st.ConstructChoices(branches);
                            bst = st;
                        }
                        else if (bs.BranchType == BranchStatement.Type.SELECT
                            && bs.BlockCodes.IsNotEmpty(false)
                            && bs.BlockCodes.Length == bs.RawTextBlocks.Length)
                        {
                            SelectStatement st = new SelectStatement(ve);
                            for (int i = 0; i < branches.Count; i++)
                            {
                                st.AddBranch(bs.BlockCodes[i], branches[i]);
                            }

                            bst = st;
                        }
                        if (bst != null)
                            ce.AddElement(bst);
                    }
                    bSkipLeadingCRLF = true;
                }
                // Moves past the inclusive end of the token so its text is never emitted as plain
                // text.
                iStart = sp.PosEnd + 1;
            }
            // Adds any text after the last token; with no tokens at all, the whole template
            // becomes one SimpleText.
            if (iStart < template.Length)
                ce.AddElement(new SimpleText(template.Substring(iStart), bSkipLeadingCRLF));
        }
        #endregion
    }

    /// <summary>
    /// Base of every node. It holds the parent link and the hooks that nested elements use for
    /// lookups. The defaults answer null, or pass the value through, until a subclass such as
    /// TemplateImplementation overrides them.
    /// </summary>
    internal abstract class Element : IElementRender
    {
        internal Element m_Parent = null;
        public abstract void Render(StringBuilder sb, DataRow dr, int rowSequence);

        public abstract void Reconstruct(StringBuilder sb);

        /// <summary>
        /// Follows m_Parent until it reaches an element with no parent and returns that element; an
        /// element without a parent returns itself.
        /// </summary>
        internal Element RootElement
        {
            get
            {
                Element e = this;
                Element root = this;
                while (e != null)
                {
                    root = e;
                    e = e.m_Parent;
                }
                return root;
            }
        }

        /// <summary>
        /// Default for variables that no resolver or handler supplies: null.
        /// </summary>
        internal virtual Object ResolveExternalVariable(DataRow dr, int rowSequence, string variable)
        {
            return null;
        }

        internal virtual Object ResolveExternalFunction(DataRow dr, int rowSequence, string function, ListDictionary<string, ValueAssistant> parameters)
        {
            return null;
        }

        internal virtual Object ResolveConfiguration(DataRow dr, int rowSequence, string key, bool bEVRIVIKFirst)
        {
            return null;
        }

        /// <summary>
        /// Default leaves the column value unchanged.
        /// </summary>
        internal virtual Object PostProcessColumn(DataRow dr, int rowSequence, string strColumn, Object objCurrentValue)
        {
            return objCurrentValue;
        }

        /// <summary>
        /// The default accepts any table; ValidateRender always returns true here.
        /// </summary>
        public virtual bool ValidateRender(DataTable dt)
        {
            return true;
        }

        public virtual void CollectDataSet(DataTable dtTgt)
        {
        }
    }
}
