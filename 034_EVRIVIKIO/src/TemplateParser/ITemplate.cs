using System.Data;
using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// 範本物件
    /// </summary>
    public interface ITemplate
    {
        /// <summary>
        /// Raised to supply values for variable. placeholders in the template.
        /// </summary>
        event TemplateProcessor.ResolveExternalVariable OnResolveExternalVariable;

        /// <summary>
        /// Lets callers rewrite a column's rendered value. It receives the row, the 1-based
        /// sequence, the column name and the current text.
        /// </summary>
        event TemplateProcessor.PostProcessColumn OnPostProcessColumn;

        /// <summary>
        /// Connect methods attach resolver objects, used alongside the events above.
        /// </summary>
        void ConnectVariableResolver(ITemplateVariable resolver);

        void ConnectColumnResolver(ITemplateColumn resolver);

        void ConnectConfigResolver(ITemplateConfig resolver);

        ITemplateVariable VariableResolver { get; }

        ITemplateColumn ColumnResolver { get; }

        ITemplateConfig ConfigResolver { get; }

        /// <summary>
        /// Configuration used for config. and cfg. placeholders.
        /// </summary>
        ConfigurationNode Config { get; }

        /// <summary>
        /// 渲染文字
        /// </summary>
        /// <param name="dr">DataRow</param>
        /// <returns>渲染結果</returns>
        string Render(DataRow dr);

        /// <summary>
        /// 輸出為文字
        /// </summary>
        /// <returns>文字輸出結果</returns>
        string Reconstruct();

        /// <summary>
        /// 驗證是否可進行 Render
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <returns>是否可進行 Render</returns>
        bool ValidateRender(DataTable dt);

        /// <summary>
        /// 需要 Render 的資料集
        /// </summary>
        DataSet RequiredByRender { get; }
    }

    /// <summary>
    /// 可解析外部變數的連結器
    /// </summary>
    public interface ITemplateVariable
    {
        /// <summary>
        /// 解析外部變數
        /// </summary>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        /// <param name="variable">變數名</param>
        /// <returns>變數值</returns>
        string ResolveExternalVariable(DataRow dr, int rowSequence, string variable);
    }


    /// <summary>
    /// 可解析欄位值的連結器
    /// </summary>
    public interface ITemplateColumn
    {
        /// <summary>
        ///  解析欄位
        /// </summary>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        /// <param name="strColumn">欄位名稱</param>
        /// <param name="strCurrentValue">欄位目前值</param>
        /// <returns></returns>
        string PostProcessColumn(DataRow dr, int rowSequence, string strColumn, string strCurrentValue);
    }

    /// <summary>
    /// 可解析設定檔的連結器
    /// </summary>
    public interface ITemplateConfig
    {
        /// <summary>
        /// 解析設定檔
        /// </summary>
        /// <returns>設定檔</returns>
        ConfigurationNode ResolveConfig();
    }
}
