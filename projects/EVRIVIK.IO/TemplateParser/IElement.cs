/*
 * Contract for template elements: each appends its output to a shared StringBuilder and exposes a
 * usage-report collection step.
 */
using System.Text;

using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.Containers;
using EVRIVIK.Logging;
using System.Diagnostics.CodeAnalysis;

namespace EVRIVIK.IO.TemplateParser
{
    internal interface IElement
    {
        void Render(StringBuilder sb, RenderingContext ctx);
        void CollectUsageReport();
    }
}
