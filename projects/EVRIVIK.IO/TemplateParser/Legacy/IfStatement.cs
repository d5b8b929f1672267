using EVRIVIK.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    /// <summary>
    /// 範本的分支陳述
    /// </summary>
    internal abstract class BranchStatement : Element
    {
        internal enum Type { IF = 0, IFELSE, CHOICE, SELECT }


        #region [ fields / props ]

        protected ValueElement m_Condition;


        /// <summary>
        /// The keys are bool for IfStatement, string for SelectStatement and int for
        /// ChoiceStatement. A lookup only hits with a key of the same type.
        /// </summary>
        protected Dictionary<object, Branch> m_Branches = new Dictionary<object, Branch>();

        #endregion [ fields / props ]

        public BranchStatement(ValueElement ve)
        {
            this.m_Condition = ve;
        }

        /// <summary>
        /// 檢視渲染後結果
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
        {
            // When no branch matches, or the condition is null, nothing is rendered.
            Branch tester = this.ResolveBranch(dr, rowSequence);

            if (tester == null)
                return;

            tester.Render(sb, dr, rowSequence);
        }

        /// <summary>
        /// 輸出為文字
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        public override void Reconstruct(StringBuilder sb)
        {
        }


        /// <summary>
        /// 分支陳述的分支
        /// </summary>
        internal class Branch : CompositeElement
        {
            /// <summary>
            /// 檢視渲染後結果
            /// </summary>
            /// <param name="sb">StringBuilder</param>
            /// <param name="dr">DataRow</param>
            /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
            public override void Render(StringBuilder sb, DataRow dr, int rowSequence)
            {
                base.ExecuteRender(sb, dr, rowSequence);
            }

            /// <summary>
            /// 輸出為文字
            /// </summary>
            /// <param name="sb">StringBuilder</param>
            public override void Reconstruct(StringBuilder sb)
            {
                base.ExecuteReconstruct(sb);
            }
        }

        /// <summary>
        /// 依據分支陳述的條件找到符合條件的分支
        /// </summary>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        /// <returns>找到的分支，若找不到則傳回 null</returns>
        protected virtual Branch ResolveBranch(DataRow dr, int rowSequence)
        {
            // A null condition value short-circuits before the typed cast in _ResolveBranch runs.
            ValueAssistant conditionValue = ObjectValue.Get(this.m_Condition.ResolveValue(dr, rowSequence));
            if (conditionValue.IsNull)
            {
                return null;
            }
            else
                return _ResolveBranch(conditionValue);
        }

        /// <summary>
        /// 依據分支陳述的條件找到符合條件的分支
        /// </summary>
        /// <param name="conditionValue">條件的值</param>
        /// <returns></returns>
        protected abstract Branch _ResolveBranch(ValueAssistant conditionValue);

        /// <summary>
        /// 取得分支陳述中的特定分支
        /// </summary>
        /// <param name="key">分支的鍵</param>
        /// <returns>符合鍵的分支，若找不到則傳回 null</returns>
        protected Branch GetBranch(object key)
        {
            Branch tester = null;
            // A missing key returns null instead of throwing.
            m_Branches.TryGetValue(key, out tester);
            return tester;
        }
    }


    /// <summary>
    /// <para>一個分支。</para>
    /// <para>一個分支陳述。</para>
    /// </summary>
    internal class IfStatement : BranchStatement
    {
        public IfStatement(ValueElement condition) : base(condition) { }

        /// <summary>
        /// 建構 IF 條件
        /// </summary>
        /// <param name="branchTrue">成立的分支</param>
        public void ConstructIF(Branch branchTrue)
        {
            // Construct methods replace any earlier branches. With IF only, a false condition
            // renders nothing.
            this.m_Branches.Clear();
            this.m_Branches.Add(true, branchTrue);
        }

        /// <summary>
        /// 建構 IF-ELSE 條件
        /// </summary>
        /// <param name="branchTrue">成立的分支</param>
        /// <param name="branchElse">否則的分支</param>
        public void ConstructIFELSE(Branch branchTrue, Branch branchElse)
        {
            this.m_Branches.Clear();
            this.m_Branches.Add(false, branchElse);
            this.m_Branches.Add(true, branchTrue);
        }

        /// <summary>
        /// 依據分支陳述的條件找到符合條件的分支
        /// </summary>
        /// <param name="conditionValue">條件的值</param>
        /// <returns></returns>
        protected override Branch _ResolveBranch(ValueAssistant conditionValue)
        {
            // The condition is cast to bool, so a value that cannot convert fails here rather than
            // choosing a branch.
            bool conditionValueB = (bool)conditionValue;

            return GetBranch(conditionValueB);
        }
    }

    /// <summary>
    /// 範本的分支陳述 SELECT-CASE-STRING
    /// </summary>
    internal class SelectStatement : BranchStatement
    {
        public SelectStatement(ValueElement condition) : base(condition) { }

        /// <summary>
        /// 新增一個分支
        /// </summary>
        /// <param name="code"></param>
        /// <param name="b"></param>
        public void AddBranch(string code, Branch b)
        {
            // Indexer assignment means a duplicate code replaces the earlier branch instead of
            // throwing.
            this.m_Branches[code] = b;
        }

        /// <summary>
        /// 依據分支陳述的條件找到符合條件的分支
        /// </summary>
        /// <param name="conditionValue">條件的值</param>
        /// <returns></returns>
        protected override Branch _ResolveBranch(ValueAssistant conditionValue)
        {
            // Matching uses the dictionary's default string comparer, so it is case-sensitive and
            // exact.
            string conditionValueB = (string)conditionValue;

            return GetBranch(conditionValueB);
        }
    }

    /// <summary>
    /// 範本的分支陳述 SELECT-CASE-INT
    /// </summary>
    internal class ChoiceStatement : BranchStatement
    {
        public ChoiceStatement(ValueElement condition) : base(condition) { }

        /// <summary>
        /// 建構分支陳述中的所有分支
        /// </summary>
        /// <param name="choiceBranches">要建構的分支</param>
        public void ConstructChoices(List<Branch> choiceBranches)
        {
            this.m_Branches.Clear();
            for (int i = 0; i < choiceBranches.Count; i++)
            {
                // Branches are keyed by list position from 0. A condition value of 2 selects the
                // third branch, and out-of-range values render nothing.
                this.m_Branches.Add(i, choiceBranches[i]);
            }
        }

        /// <summary>
        /// 依據分支陳述的條件找到符合條件的分支
        /// </summary>
        /// <param name="conditionValue">條件的值</param>
        /// <returns></returns>
        protected override Branch _ResolveBranch(ValueAssistant conditionValue)
        {
            int conditionValueB = (int)conditionValue;

            return GetBranch(conditionValueB);
        }
    }
}
