using System.Data;
using System.Text;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// 可進行渲染、輸出、資料收集功能的元素
    /// </summary>
    internal interface IElementRender
    {
        /// <summary>
        /// 檢視渲染後結果
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        /// <param name="dr">DataRow</param>
        /// <param name="rowSequence">該行在原始 DataTable 中的順序</param>
        void Render(StringBuilder sb, DataRow dr, int rowSequence);

        /// <summary>
        /// 輸出為文字
        /// </summary>
        /// <param name="sb">StringBuilder</param>
        void Reconstruct(StringBuilder sb);

        /// <summary>
        /// 取得是否可進行 Render
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <returns>是否可進行 Render</returns>
        bool ValidateRender(DataTable dt);

        /// <summary>
        /// 收集需要渲染的 DataSet
        /// </summary>
        /// <param name="dtTgt">需要收集的 DataTable</param>
        void CollectDataSet(DataTable dtTgt);
    }
}
