/*
 * Contract for one legacy template element: it renders a row into a StringBuilder, rebuilds its
 * own source text, checks a table and fills a target table.
 */
using System;
using System.Text;
using System.Data;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    internal interface IElementRender
    {
        void Render(StringBuilder sb, DataRow dr, Int32 rowSequence);
        void Reconstruct(StringBuilder sb);
        Boolean ValidateRender(DataTable dt);
        void CollectDataSet(DataTable dtTgt);
    }
}
