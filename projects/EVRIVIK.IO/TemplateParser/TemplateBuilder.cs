/*
 * Turns template text into a tree of elements, one nesting level at a time. GetBranchingElements
 * first finds block constructs that open with a [@@tag ...] line and close with [/@@tag]. Only
 * when a level has no blocks does GetDirectSubstitutions look for inline [@...] value tokens and
 * [@REF=...] references. ParseTemplate sorts the spans it finds by start, handles the text between
 * them, and turns each span into an element on the current branch. It calls itself on every block
 * body and gap, so nested constructs are found level by level. The compiled patterns live in
 * static fields, built on first use and reused by every later call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EVRIVIK.Common;
using EVRIVIK.Containers;
using EVRIVIK.IO.CSV;

namespace EVRIVIK.IO.TemplateParser
{
    internal class TemplateBuilder
    {
        /// <summary>
        /// Each cached pattern is created the first time its method needs it. After that the null
        /// check skips creation, so the pattern text built on later calls is not used.
        /// </summary>
        static RegexAssistant s_RGControlFlow;
        /// <summary>
        /// The full inline-token pattern, with bare column names allowed.
        /// </summary>
        static RegexAssistant s_RGValues; 
        static RegexAssistant s_RGRouteBranches;
        static RegexAssistant s_RGSelectBranches;
        /// <summary>
        /// The nested token pattern used by ParseToken: no brackets, no format or default sections,
        /// no bare names.
        /// </summary>
        static RegexAssistant s_RGVariablesAsParams;


        const string constDataValuePatternLegacyPortion = @"
    (
        (?<traversal>
        ([0-9A-Za-z_\x20\-])+
        )
    )
    |
";

        /// <summary>
        /// Alternatives in order: backslash escape; obj/object; $ or key/keyword; $$ or
        /// var/variable; $name$ or sys/system, both captured as varEnv; cfg; config; func/function
        /// calls with an optional Class:: prefix; the optional bare name; a tagged path such as
        /// row.Items[0].Name, where an index is one digit. Each alternative fills its own named
        /// group, from which BuildValueSubstitute picks the element kind.
        /// </summary>
        const string constDataValuePattern =
@"
(
    (
        (?<varEscape>\\(?<escape>[ntw@\*\'\""\{\}\<\>\\\/\[\]\(\)\|\^\$\#]))
    )
    |
    (
        (obj(ect)?\.)
        (?<varObjectTag>([A-Za-z_][A-Za-z_0-9]*))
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
    |
    (
        func(tion)?\.
        ((?<FunctionClass>([A-Za-z0-9_\+\.]+)|([A-Za-z_][A-Za-z_0-9]*))\:\:)?
        (?<Function>[A-Za-z_]([A-Za-z0-9]*)?)
        \(
        (?<FunctionParameters>(.*?))
        \)
    )
    |
$$$LEGACY_PORTION$$$
    (
        ((?<tag>(this|row|([A-Za-z_][A-Za-z_0-9]*)))\.)
        (?<traversal>
        ([0-9A-Za-z_\x20\-]+(\[[0-9]\])?\.)*
        ([0-9A-Za-z_\x20\-])+
        )
    )
) 
";

        /// <summary>
        /// Optional trailing "{format}" and "&lt;default&gt;" sections. A balancing-group counter
        /// lets each hold nested pairs of its own delimiter. The conditional at the end fails the
        /// match if the pairs are unbalanced. The loops are lazy, so a section ends at the first
        /// closer that ends its element, not at a later element's on the same line.
        /// </summary>
        const string constValueElementPattern = @"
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

        const string constAdditionalDirectSubstitutions = @"
|
(
\[@REF=(?<NameRef>[A-Za-z_][A-Za-z_0-9]*)\]
)
";

        /// <summary>
        /// Uses a TemplateImplementation over the same text as the default provider.
        /// </summary>
        public static ITemplate Build(string template)
        {
            return Build(template, () => new TemplateImplementation(template));
        }
        /// <summary>
        /// The provider is called once. Its RootElement is filled by ParseTemplate, and its
        /// Template is returned. Exceptions thrown while parsing, such as a NAME block below the
        /// root, reach the caller.
        /// </summary>
        public static ITemplate Build(string template, Func<ITemplateImplementation> templateProvider)
        {
            ITemplateImplementation ti = templateProvider();
            ParseTemplate(template, ti.RootElement);
            return ti.Template;
        }
        #region Template parsing in 2 phases

        /// <summary>
        /// Inclusive character span PosBegin..PosEnd of a construct within the text of one parsing
        /// level. ParseTemplate sorts on it and resumes at PosEnd + 1.
        /// </summary>
        class SubstitutePosition : IComparable
        {
            public int PosBegin = 0;
            public int PosEnd = 0;
            /// <summary>
            /// Orders by start index only, which is what List.Sort in ParseTemplate relies on.
            /// Equal starts compare equal; a null or foreign argument throws.
            /// </summary>
            public int CompareTo(object obj)
            {
                SubstitutePosition sp = obj as SubstitutePosition;
                if (sp == null)
                    throw new ApplicationException("Cannot compare to objects other than SubstitutePosition");
                return PosBegin.CompareTo(sp.PosBegin);
            }
            /// <summary>
            /// Inclusive at both ends: 5..9 lies inside 0..20, while 5..25 does not.
            /// </summary>
            public bool IsInsideOf(SubstitutePosition sp)
            {
                if (PosBegin >= sp.PosBegin && PosEnd <= sp.PosEnd)
                    return true;
                return false;
            }
        }
        class NamedBranchReference : SubstitutePosition
        {
            public string Name = "";
        }
        /// <summary>
        /// A parsed value token. Expression holds the captured name or path. FormatString and
        /// DefaultValue hold the {..} and &lt;..&gt; sections without their outer delimiters, or
        /// stay empty.
        /// </summary>
        class ValueSubstitute : SubstitutePosition
        {
            public string Expression = "";
            public string FormatString = "";
            public string DefaultValue = "";
        }
        /// <summary>
        /// Created only by ParseToken when the expression matches no token form; Constant is the
        /// whole expression text.
        /// </summary>
        class ConstantSubstitute : ValueSubstitute
        {
            public string Constant { get { return Expression; } }
        }
        /// <summary>
        /// Object is the tag before the first dot, or this for a bare name; the path after it is
        /// TraversalDefinition.
        /// </summary>
        class ObjectTraversalSubstitute : ValueSubstitute
        {
            public string TraversalDefinition { get { return Expression; } }

            public string Object = "this";
        }
        /// <summary>
        /// Type records which prefix form matched, as mapped in BuildValueSubstitute.
        /// </summary>
        class VariableSubstitute : ValueSubstitute
        {
            public Variable.Type Type;
            public string Name { get { return Expression; } }
        }
        /// <summary>
        /// TypeName is the part before ::, or empty. Parameters keeps insertion order, and unnamed
        /// arguments are keyed _Param1, _Param2 and so on.
        /// </summary>
        class FunctionSubstitute : ValueSubstitute
        {
            public string Name { get { return Expression; } }

            public string TypeName = "";
            public ListDictionary<string, ValueSubstitute> Parameters = new ListDictionary<string, ValueSubstitute>();
        }
        
        #region Branching templates

        /// <summary>
        /// A block construct found by the control-flow pattern; BranchType tells ParseTemplate
        /// which kind it is.
        /// </summary>
        abstract class BranchSubstitute : SubstitutePosition
        {
            internal enum BranchElementType
            {
                Repeater,
                TopIF,
                TopCASE,
                TopSELECT,
                IFBody,
                WHENBody,
                ELSEBody,
                CASEBody,
                DEFAULTBody,
                NamedBranch
            }

            internal abstract BranchElementType BranchType { get;}
        }
        /// <summary>
        /// The block body after edge newlines are stripped; ParseTemplate parses it again into its
        /// own branch.
        /// </summary>
        abstract class DirectBranchSubstitute : BranchSubstitute
        {
            public string RawText;
        }
        class NamedBranchSubstitute : DirectBranchSubstitute
        {
            public string Name;
            internal override BranchElementType BranchType { get { return BranchElementType.NamedBranch;} }
        }
        /// <summary>
        /// Serves both REPEAT/REPEATER and WITH blocks, which With tells apart. RangeDefinition
        /// stays null unless a [..] range follows the collection.
        /// </summary>
        class RepeaterSubstitute : DirectBranchSubstitute
        {
            public ValueSubstitute CollectionTraversalDefinition;
            public string RangeDefinition;
            public bool With = false;
            internal override BranchElementType BranchType { get { return BranchElementType.Repeater; } }
        }
        abstract class ConditionalSubstitute : BranchSubstitute
        {
            /// <summary>
            /// The header expression, already run through ParseToken, so a tagless word here is a
            /// ConstantSubstitute.
            /// </summary>
            public ValueSubstitute ConditionObjectTraversalDefinition;
        }
        class IFSubstitute : ConditionalSubstitute
        {
            public IFBranchSubstitute IFBranch;
            public ELSEBranchSubstitute ELSEBranch;  // optional

            internal override BranchElementType BranchType { get { return BranchElementType.TopIF; } }
        }
        class IFBranchSubstitute : DirectBranchSubstitute
        {
            internal override BranchElementType BranchType { get { return BranchElementType.IFBody; } }
        }
        class ELSEBranchSubstitute : DirectBranchSubstitute
        {
            internal override BranchElementType BranchType { get { return BranchElementType.ELSEBody; } }
        }
        class ROUTESubstitute : ConditionalSubstitute
        {
            /// <summary>
            /// WHEN_n blocks in the order they occur in the body. If the body holds several ELSE
            /// blocks, the last one replaces the others.
            /// </summary>
            public List<WHENBranchSubstitute> WHENBranches = new List<WHENBranchSubstitute>();
            public ELSEBranchSubstitute ELSEBranch;  // optional

            internal override BranchElementType BranchType { get { return BranchElementType.TopCASE; } }
        }
        class WHENBranchSubstitute : DirectBranchSubstitute
        {
            /// <summary>
            /// Each WHEN block carries its own condition, parsed from its header.
            /// </summary>
            public ValueSubstitute ConditionObjectTraversalDefinition;

            internal override BranchElementType BranchType { get { return BranchElementType.WHENBody; } }
        }
        class SELECTSubstitute : ConditionalSubstitute
        {
            /// <summary>
            /// The header value is the selector; each CASE_n block carries literal values to
            /// compare against it.
            /// </summary>
            public List<CASEBranchSubstitute> CASEBranches = new List<CASEBranchSubstitute>();
            public DEFAULTBranchSubstitute DEFAULTBranch;  // optional

            internal override BranchElementType BranchType { get { return BranchElementType.TopSELECT; } }
        }
        class CASEBranchSubstitute : DirectBranchSubstitute
        {
            internal override BranchElementType BranchType { get { return BranchElementType.CASEBody; } }
            /// <summary>
            /// Literal values from the CASE_n header, read as one comma-separated CSV line.
            /// </summary>
            public List<string> BranchValues = new List<string>();
        }
        class DEFAULTBranchSubstitute : DirectBranchSubstitute
        {
            internal override BranchElementType BranchType { get { return BranchElementType.DEFAULTBody; } }
        }

        #endregion Branching templates

        static List<SubstitutePosition> GetBranchingElements(string template)
        {
            List<SubstitutePosition> lstBraches = new List<SubstitutePosition>();
            // A header names a tag and one of: REPEAT/REPEATER(collection)[range],
            // WITH(collection), NAME=name, IF(condition), SELECT/CHOICE(value) or CASE/ROUTE. The
            // first body alternative splits the text at a [@@ELSE_tag@@] line into Text and
            // TextElse. Without such a line, the second alternative captures the whole body as
            // Text.
            string patternControlFlow =
            @"
^\s*\[@@(?<tag>[A-Za-z_][A-Za-z_0-9]*)\s+
(
(?<TYPE>REPEAT(ER)?)\((?<Collection>.*?)\)(\[(?<Range>(.*)*?)\])?
|
(?<TYPE>WITH)\((?<Collection>.*?)\)
|
(?<TYPE>NAME)\=(?<BranchName>[A-Za-z_][A-Za-z_0-9]*)
|
(?<TYPE>IF)\((?<Condition>.*?)\)
|
(?<TYPE>SELECT|CHOICE)\((?<Value>.*?)\)
|
(?<TYPE>CASE|ROUTE)
)
\]\s*$

(
(?<Text>[\s\S]*?)
^\s*\[@@ELSE_\k<tag>@@\]\s*$
(?<TextElse>[\s\S]*?)
|
(?<Text>(.*\n?)*?)
)
^\s*\[/@@\k<tag>\]\s*$
";
            // A WHEN_n block must close with the same number, as in WHEN_1 ... [/@@WHEN_1]. The
            // ELSE alternative has no Condition group, which is how the loop below tells the two
            // apart.
            string patternRouteBranches =
@"
(
^\s*\[@@WHEN_(?<index>[0-9]+)\((?<Condition>.*?)\)\]\s*$
(?<Text>(.*\n?)*?)
^\s*\[/@@WHEN_\k<index>\]\s*$
)
|
^\s*\[@@ELSE\]\s*$
(?<Text>(.*\n?)*?)
^\s*\[/@@ELSE\]\s*$
";
            // The same layout as the route pattern: CASE_n blocks carry a Values group, and
            // DEFAULT does not.
            string patternSelectBranches =
@"
(
^\s*\[@@CASE_(?<index>[0-9]+)\((?<Values>.*?)\)\]\s*$
(?<Text>(.*\n?)*?)
^\s*\[/@@CASE_\k<index>\]\s*$
)
|
^\s*\[@@DEFAULT\]\s*$
(?<Text>(.*\n?)*?)
^\s*\[/@@DEFAULT\]\s*$
";
            // Built only on the first call and kept for all later ones.
            if (s_RGControlFlow == null)
                s_RGControlFlow = new RegexAssistant(patternControlFlow, RegexAssistant.MultiLine);
            foreach (Match match in s_RGControlFlow.Matches(template))
            {
                BranchSubstitute pos = null;

                string branchingType = match.Groups["TYPE"].Value;
                // Both spellings come from the same alternative; padding the short one lets both
                // reach the REPEATER case.
                if (branchingType == "REPEAT")
                    branchingType += "ER";  // legacy token

                string rawText = match.Groups["Text"].Value;
                // we need this here to take proper care of further nested branches
                rawText = SimpleText.StripNewLineCharsFromEdges(rawText, true, true);

                switch (branchingType)
                {
                    case "WITH":
                    case "REPEATER":
                        RepeaterSubstitute rs = new RepeaterSubstitute();
                        pos = rs;
                        // The collection goes through ParseToken, so row.Items becomes a traversal
                        // and a tagless word becomes a constant.
                        rs.CollectionTraversalDefinition = ParseToken(match.Groups["Collection"].Value);
                        rs.RawText = rawText;
                        // The range is stored only when the optional bracket part was present.
                        if (match.Groups["Range"].Success)
                            rs.RangeDefinition = match.Groups["Range"].Value;
                        rs.With = (branchingType == "WITH");
                        break;
                    case "NAME":
                        NamedBranchSubstitute nb = new NamedBranchSubstitute();
                        pos = nb;
                        nb.Name = match.Groups["BranchName"].Value;
                        nb.RawText = rawText;
                        break;
                    case "IF":
                        IFSubstitute is_ = new IFSubstitute();
                        pos = is_;
                        is_.ConditionObjectTraversalDefinition = ParseToken(match.Groups["Condition"].Value);

                        is_.IFBranch = new IFBranchSubstitute();
                        is_.IFBranch.RawText = rawText;

                        Group groupElse = match.Groups["TextElse"];
                        if (groupElse.Success)
                        {
                            string rawTextElse = groupElse.Value;
                            // we need this here to take proper care of further nested branches
                            rawTextElse = SimpleText.StripNewLineCharsFromEdges(rawTextElse, true, true);

                            is_.ELSEBranch = new ELSEBranchSubstitute();
                            is_.ELSEBranch.RawText = rawTextElse;
                        }
                        break;
                    case "CASE":
                    case "ROUTE":
                        ROUTESubstitute ir = new ROUTESubstitute();
                        pos = ir;
                        if (s_RGRouteBranches == null)
                            s_RGRouteBranches = new RegexAssistant(patternRouteBranches, RegexAssistant.MultiLine);
                        // The WHEN and ELSE blocks are searched in the stripped body. Body text
                        // outside those blocks is not kept.
                        foreach (Match m in s_RGRouteBranches.Matches(rawText))
                        {
                            string branchText = m.Groups["Text"].Value;
                            // we need this here to take proper care of further nested branches
                            branchText = SimpleText.StripNewLineCharsFromEdges(branchText, true, true);

                            Group group = m.Groups["Condition"];
                            if (group.Success)
                            {
                                WHENBranchSubstitute when = new WHENBranchSubstitute();
                                when.RawText = branchText;
                                when.ConditionObjectTraversalDefinition = ParseToken(group.Value);
                                ir.WHENBranches.Add(when);
                            }
                            else
                            {
                                ir.ELSEBranch = new ELSEBranchSubstitute();
                                ir.ELSEBranch.RawText = branchText;
                            }
                        }
                        break;
                    case "SELECT":
                    case "CHOICE":
                        SELECTSubstitute sw = new SELECTSubstitute();
                        pos = sw;
                        sw.ConditionObjectTraversalDefinition = ParseToken(match.Groups["Value"].Value);

                        if (s_RGSelectBranches == null)
                            s_RGSelectBranches = new RegexAssistant(patternSelectBranches, RegexAssistant.MultiLine);
                        // As with ROUTE, only the CASE and DEFAULT blocks in the body are kept.
                        foreach (Match m in s_RGSelectBranches.Matches(rawText))
                        {
                            string branchText = m.Groups["Text"].Value;
                            // we need this here to take proper care of further nested branches
                            branchText = SimpleText.StripNewLineCharsFromEdges(branchText, true, true);

                            Group group = m.Groups["Values"];
                            if (group.Success)
                            {
                                CASEBranchSubstitute c = new CASEBranchSubstitute();
                                c.RawText = branchText;
                                c.BranchValues = CSV.Parser.ParseSingleLine(group.Value, ',');
                                sw.CASEBranches.Add(c);
                            }
                            else
                            {
                                sw.DEFAULTBranch = new DEFAULTBranchSubstitute();
                                sw.DEFAULTBranch.RawText = branchText;
                            }
                        }
                        break;
                }
                if (pos != null)
                {
                    pos.PosBegin = match.Index;
                    // PosEnd is inclusive: a match at index 10 with length 25 spans 10..34, and
                    // the caller resumes at 35.
                    pos.PosEnd = match.Index + match.Length - 1;
                    lstBraches.Add(pos);
                }
            }

            return lstBraches;
        }

        static string ValuesPattern(bool nested, bool supportDirectColumnName)
        {
            string pattern = constDataValuePattern.Replace("$$$LEGACY_PORTION$$$", supportDirectColumnName ? constDataValuePatternLegacyPortion : "");
            if (nested) return pattern;
            string patternFull = @"\[@ 
" + 
pattern
+ @"
" + constValueElementPattern + @"
\]
" + constAdditionalDirectSubstitutions;
            return patternFull;
        }

        /// <summary>
        /// Finds every inline token in match order. Value tokens become ValueSubstitutes. A match
        /// that BuildValueSubstitute rejects is kept only if its NameRef group matched. Spans are
        /// inclusive, as for blocks.
        /// </summary>
        static List<SubstitutePosition> GetDirectSubstitutions(string template)
        {
            List<SubstitutePosition> lstDirect = new List<SubstitutePosition>();
            // Bare names are on here, so [@Unit Price] reads as a traversal of this.
            string pattern = ValuesPattern(false, true);
            if (s_RGValues == null)
                s_RGValues = new RegexAssistant(pattern);
            foreach (Match match in s_RGValues.Matches(template))
            {
                ValueSubstitute v = BuildValueSubstitute(match);
                if (v != null)
                    lstDirect.Add(v);
                else
                {
                    SubstitutePosition sp = null;
                    Group gRef = match.Groups["NameRef"];
                    if (gRef.Success)
                    {
                        sp = new NamedBranchReference() { Name = gRef.Value };
                    }
                    if (sp != null)
                    {
                        sp.PosBegin = match.Index;
                        sp.PosEnd = match.Index + match.Length - 1;
                        lstDirect.Add(sp);
                    }
                }
            }

            return lstDirect;
        }

        /// <summary>
        /// The nested pattern has no bare-name form, so row.Amount becomes a traversal with Object
        /// row, while Amount alone falls through to a ConstantSubstitute. Function arguments are
        /// parsed here too, so this method and BuildValueSubstitute call each other.
        /// </summary>
        static ValueSubstitute ParseToken(string expression)
        {
            if (s_RGVariablesAsParams == null)
                // single template symbol match
                s_RGVariablesAsParams = new RegexAssistant(ValuesPattern(true, false), true);

            ValueSubstitute v = null;
            Match findMatch = s_RGVariablesAsParams.Match(expression);
            if (findMatch.Success) 
            {
                v = BuildValueSubstitute(findMatch);
            }
            else // treat it as pure constant
            {
                v = new ConstantSubstitute();
                v.Expression = expression;
                // No position as it is not a direct part of the template
            }

            return v;
        }

        static ValueSubstitute BuildValueSubstitute(Match m)
        {
            ValueSubstitute v = null;
            Group gExpression = null;

            Group gTraversal = m.Groups["traversal"];
            Group gSystem = m.Groups["varSystem"];
            Group gObject = m.Groups["varObjectTag"];
            Group gEscape = m.Groups["varEscape"];

            Group gVarEnv = m.Groups["varEnv"];
            Group gVarExt = m.Groups["varExt"];
            Group gVarEVRIVIK = m.Groups["varCfgEVRIVIK"];
            Group gVarNet = m.Groups["varCfgNet"];

            Group gFunction = m.Groups["Function"];

            if (gTraversal.Success)  // traversal?
            {
                ObjectTraversalSubstitute ots = new ObjectTraversalSubstitute();
                gExpression = gTraversal;
                // A bare name has no tag group, so the traversal starts from this.
                string tag = "this";
                if (m.Groups["tag"].Success)
                    tag = m.Groups["tag"].Value;
                ots.Object = tag;
                
                v = ots;
            }
            else if (gSystem.Success)
            {
                // $name or key.name.
                v = new VariableSubstitute() { Type = Variable.Type.Keyword };
                gExpression = gSystem;
            }
            else if (gObject.Success)
            {
                // obj.name or object.name.
                v = new VariableSubstitute() { Type = Variable.Type.Object };
                gExpression = gObject;
            }
            else if (gEscape.Success)
            {
                // Only the character after the backslash is stored, e.g. n for \n, taken from the
                // inner escape group.
                v = new VariableSubstitute() { Type = Variable.Type.Escape };
                gExpression = m.Groups["escape"];
            }
            // ENVIRONMENT
            else if (gVarEnv.Success)
            {
                // Both $name$ and sys.name fill the same varEnv group and map to the System type.
                v = new VariableSubstitute() { Type = Variable.Type.System };
                gExpression = gVarEnv;
            }
            else if (gVarExt.Success)
            {
                // $$name or var.name.
                v = new VariableSubstitute() { Type = Variable.Type.External };
                gExpression = gVarExt;
            }
            else if (gVarNet.Success)
            {
                // config.name maps to Config_NetFirst, and cfg.name below to the other config
                // type.
                v = new VariableSubstitute() { Type = Variable.Type.Config_NetFirst }; 
                gExpression = gVarNet;
            }
            else if (gVarEVRIVIK.Success)
            {
                v = new VariableSubstitute() { Type = Variable.Type.Config_EVRIVIKFirst }; 
                gExpression = gVarEVRIVIK;
            }
            else if (gFunction.Success)
            {
                FunctionSubstitute fs = new FunctionSubstitute();
                v = fs;

                Group typeNameCaptures = m.Groups["FunctionClass"];
                if (typeNameCaptures.Success)
                    fs.TypeName = typeNameCaptures.Captures[0].Value;

                gExpression = gFunction;
                Group parameters = m.Groups["FunctionParameters"];
                if (parameters.Success)
                {
                    // The argument text is the shortest run up to a closing parenthesis that lets
                    // the rest of the pattern match. An empty argument list adds no parameters.
                    string paramstr = parameters.Captures[0].Value;
                    if (paramstr.IsNotEmpty())
                    {
                        string[] paramsArray = paramstr.Split(",;|");
                        foreach (string param in paramsArray)
                        {
                            // A piece without an equals sign is positional: with two parameters
                            // already stored, it gets the key _Param3. Names and values are used
                            // as split, without trimming.
                            string[] nv = param.Split("=");
                            string name = "";
                            string value = "";
                            if (nv.Length == 1)
                            {
                                name = "_Param" + (fs.Parameters.Count + 1).ToString();
                                value = nv[0];
                            }
                            else
                            {
                                name = nv[0];
                                value = nv[1];
                            }

                            // Each argument value is parsed as its own token, so it can be a
                            // traversal, a variable or a constant.
                            ValueSubstitute v2 = ParseToken(value);
                            fs.Parameters.Add(name, v2);
                        }
                    }
                }
            }

            if (v == null)
                return null;

            // Inclusive span, as elsewhere; for ParseToken results it is relative to the
            // expression, not the template.
            v.PosBegin = m.Index;
            v.PosEnd = m.Index + m.Length - 1;

            v.Expression = gExpression.Captures[0].Value;

            // Only the outer delimiter pair is removed: {{0}} gives {0}. Traced:
            // [@row.Price{0.00}<n/a>] yields Object row, Expression Price, FormatString 0.00 and
            // DefaultValue n/a.
            Group gFormat = m.Groups["format"];
            if (gFormat.Success)
            {
                v.FormatString = gFormat.Captures[0].Value;
                if (v.FormatString.StartsWith("{"))
                    v.FormatString = v.FormatString.SafeSubstring(1);
                if (v.FormatString.EndsWith("}"))
                    v.FormatString = v.FormatString.Left(v.FormatString.Length - 1);
            }
            Group gDefaultValue = m.Groups["default_value"];
            if (gDefaultValue.Success)
            {
                v.DefaultValue = gDefaultValue.Captures[0].Value;
                if (v.DefaultValue.StartsWith("<"))
                    v.DefaultValue = v.DefaultValue.SafeSubstring(1);
                if (v.DefaultValue.EndsWith(">"))
                    v.DefaultValue = v.DefaultValue.Left(v.DefaultValue.Length - 1);
            }

            return v;
        }

        /// <summary>
        /// Creates the runtime element for a substitute and adds it to ceParent. It also returns
        /// the element, so callers can store it as a condition, collection or selector. Traversals,
        /// variables and functions are mapped here.
        /// </summary>
        static ValueElement BuildValueElement(CompositeElement ceParent, ValueSubstitute sp)
        {
            ValueElement v = null;
            if (sp is ObjectTraversalSubstitute)
            {
                ObjectTraversalSubstitute ots = (ObjectTraversalSubstitute)sp;
                v = new Traversal(ots.TraversalDefinition, ots.Object, ots.FormatString, ots.DefaultValue, false);
            }
            else if (sp is VariableSubstitute)
            {
                VariableSubstitute vs = (VariableSubstitute)sp;
                v = new Variable(vs.Name, vs.Type, vs.FormatString, vs.DefaultValue, false);
            }
            else if (sp is FunctionSubstitute)
            {
                FunctionSubstitute fs = (FunctionSubstitute)sp;

                // Argument elements get no format or default and pass true as the last constructor
                // flag, unlike the direct forms above. Each goes into funcParameters, keyed by
                // name in insertion order, and into one NonContainer. That holder is created on
                // the first argument and added to ceParent before the Function, so a call without
                // arguments adds no holder and passes null.
                ListDictionary<string, ValueElement> funcParameters = null;
                NonContainer parameterHolder = null;
                if (fs.Parameters.IsNotEmpty(false))
                {
                    funcParameters = new ListDictionary<string, ValueElement>();
                    foreach (string paramName in fs.Parameters.KeysAsAdded)
                    {
                        ValueElement paramElement = null;

                        ValueSubstitute paramValue = fs.Parameters[paramName];
                        if (paramValue is ObjectTraversalSubstitute)
                        {
                            ObjectTraversalSubstitute ots = (ObjectTraversalSubstitute)paramValue;
                            paramElement = new Traversal(ots.TraversalDefinition, ots.Object, "", "", true);
                        }
                        else if (paramValue is VariableSubstitute)
                        {
                            VariableSubstitute vs = (VariableSubstitute)paramValue;
                            paramElement = new Variable(vs.Name, vs.Type, "", "", true);
                        }
                        else if (paramValue is ConstantSubstitute)
                        {
                            ConstantSubstitute cs = (ConstantSubstitute)paramValue;
                            paramElement = new Constant(cs.Constant);
                        }
                        funcParameters.Add(paramName, paramElement);

                        if (parameterHolder == null)
                        {
                            parameterHolder = new NonContainer();
                            ceParent.AddElement(parameterHolder);
                        }
                        parameterHolder.AddElement(paramElement);
                    }
                }
                // Built after its arguments, so the argument holder precedes the Function in
                // ceParent.
                v = new Function(fs.TypeName, fs.Name, funcParameters, fs.FormatString, fs.DefaultValue);
            }
            ceParent.AddElement(v);

            return v;
        }
        /// <summary>
        /// When the level has block constructs, only those are placed, and every gap between or
        /// after them is parsed again as a child Branch, where inline tokens are then found.
        /// Otherwise inline tokens are placed, and the gaps become SimpleText. Recursing into
        /// bodies repeats this until a level has no blocks.
        /// </summary>
        static void ParseTemplate(string template, Branch currentBranch)
        {
            List<SubstitutePosition> lstPositions = new List<SubstitutePosition>();


            List<SubstitutePosition> lstBraches = GetBranchingElements(template);

            void CreateSimpleText(string text)
            {
                // Text that is empty after stripping adds nothing.
                text = SimpleText.StripNewLineCharsFromEdges(text, false, false);
                if (text.IsNotEmpty())
                    currentBranch.AddElement(new SimpleText(text));
            }

            // The child Branch is constructed with currentBranch as parent and filled by a
            // recursive call. A gap that strips to empty creates no branch.
            void CreateBranch(string text)
            {
                // can be some CRLF characters so we need to cut them off
                text = SimpleText.StripNewLineCharsFromEdges(text, true, true);
                if (text.IsNotEmpty())
                {
                    Branch b = new Branch(currentBranch);
                    ParseTemplate(text, b);
                }
                // otherwise we ignore this branch
            }

            void ProcessText(string text)
            {
                // Uses the same test as the choice of positions below. Gaps next to blocks are
                // therefore re-parsed and keep their inline tokens, instead of being copied as
                // literal text.
                if (lstBraches.Count > 0)
                    CreateBranch(text);
                else
                    CreateSimpleText(text);
            }

            // Blocks and inline tokens are never mixed in one list; tokens inside bodies and gaps
            // are handled by the recursive calls.
            if (lstBraches.IsNotEmpty(false))
                lstPositions.AddRange(lstBraches);
            else
                lstPositions.AddRange(GetDirectSubstitutions(template));

            lstPositions.Sort();

            int pos = 0;
            int next = -1;
            foreach (SubstitutePosition sp in lstPositions)
            {
                // next is the index just before the element; an element at index 0 gives -1. Both
                // are passed to Mid for the preceding gap.
                next = sp.PosBegin - 1;
                ProcessText(template.Mid(pos, next));

                if (sp is ValueSubstitute)
                {
                    // BuildValueElement adds the element to currentBranch itself.
                    BuildValueElement(currentBranch, sp as ValueSubstitute);
                }
                else if (sp is NamedBranchReference)
                {
                    NamedBranchRef nbr = new NamedBranchRef(((NamedBranchReference)sp).Name);
                    currentBranch.AddElement(nbr);
                }
                else if (sp is RepeaterSubstitute)
                {
                    RepeaterSubstitute rs = (RepeaterSubstitute)sp;
                    // The Repeater is added before its collection is built, so the collection
                    // element, and any argument holder, becomes the repeater's child. The inner
                    // branch's structural context chains the repeater's context with the
                    // collection's ReportingDefinition. It is assigned before the body is parsed.
                    Repeater r = new Repeater();
                    currentBranch.AddElement(r);
                    r.Collection = BuildValueElement(r, rs.CollectionTraversalDefinition);
                    if (rs.RangeDefinition.IsNotEmpty())
                        r.Range = CollectionRange.Parse(rs.RangeDefinition);
                    r.With = rs.With;
                    r.InnerBranch = new Branch(r);
                    r.InnerBranch.m_StructuralParent = new StructuralContext(r.m_StructuralParent, r.Collection.ReportingDefinition);

                    ParseTemplate(rs.RawText, r.InnerBranch);
                }
                else if (sp is NamedBranchSubstitute)
                {
                    // Only the top call passes the RootElement, so a NAME block inside any block
                    // body throws. The new branch has no parent and is registered on the root
                    // under its name, for [@REF=Name] tokens to refer to.
                    if (currentBranch as RootElement == null)
                        throw new InvalidOperationException("A named branch can be defined only at the root of the template");
                    NamedBranchSubstitute nb = sp as NamedBranchSubstitute;
                    Branch b = new Branch(null);
                    (currentBranch as RootElement).AddNamedBranch(nb.Name, b);
                    ParseTemplate(nb.RawText, b);
                }
                else if (sp is IFSubstitute)
                {
                    IFSubstitute bs = (IFSubstitute)sp;
                    If conditional = new If();
                    currentBranch.AddElement(conditional);
                    // The condition is built with the If as parent, so it is added to the If
                    // before the then and else branches.
                    conditional.Condition = BuildValueElement(conditional, bs.ConditionObjectTraversalDefinition);
                    
                    // Always true for results of GetBranchingElements; the else branch exists only
                    // when a separator line was found.
                    if (bs.IFBranch != null)
                    {
                        conditional.ThenBranch = new Branch(conditional);
                        ParseTemplate(bs.IFBranch.RawText, conditional.ThenBranch);
                    }
                    if (bs.ELSEBranch != null)
                    {
                        conditional.ElseBranch = new Branch(conditional);
                        ParseTemplate(bs.ELSEBranch.RawText, conditional.ElseBranch);
                    }
                }
                else if (sp is ROUTESubstitute)
                {
                    ROUTESubstitute bs = (ROUTESubstitute)sp;
                    Route conditional = new Route();
                    currentBranch.AddElement(conditional);
                    foreach (WHENBranchSubstitute wb in bs.WHENBranches)
                    {
                        ConditionalBranch cb = new ConditionalBranch(conditional);
                        // The WHEN condition is added to its ConditionalBranch ahead of the body's
                        // elements. Branches are appended in the order the WHEN blocks appeared.
                        cb.Condition = BuildValueElement(cb, wb.ConditionObjectTraversalDefinition);
                        ParseTemplate(wb.RawText, cb);
                        conditional.ConditionalBranches.Add(cb);
                    }
                    if (bs.ELSEBranch != null)
                    {
                        conditional.ElseBranch = new Branch(conditional);
                        ParseTemplate(bs.ELSEBranch.RawText, conditional.ElseBranch);
                    }
                }
                else if (sp is SELECTSubstitute)
                {
                    SELECTSubstitute bs = (SELECTSubstitute)sp;
                    Select selection = new Select();
                    currentBranch.AddElement(selection);
                    // The selector is built once into the Select. CASE branches carry literal
                    // MatchingValues instead of a condition.
                    selection.SelectionValue = BuildValueElement(selection, bs.ConditionObjectTraversalDefinition);
                    foreach (var cb in bs.CASEBranches)
                    {
                        ConditionalBranch branch = new ConditionalBranch(selection);
                        branch.MatchingValues = cb.BranchValues;
                        ParseTemplate(cb.RawText, branch);
                        selection.Cases.Add(branch);
                    }
                    if (bs.DEFAULTBranch != null)
                    {
                        selection.DefaultBranch = new Branch(selection);
                        ParseTemplate(bs.DEFAULTBranch.RawText, selection.DefaultBranch);
                    }
                }

                // Resume right after the inclusive end of the element just placed.
                pos = sp.PosEnd + 1;
            }
            // Trailing text after the last element, or the whole text when no elements were found.
            if (pos < template.Length)
            {
                ProcessText(template.Substring(pos));
            }
        }
        #endregion Template parsing in 2 phases
    }
}
