/*
 * Contract for a legacy template. Render turns one DataRow into text, while the attached resolvers
 * and events supply external variables, functions, column post-processing and configuration.
 * Reconstruct returns the template text, ValidateRender checks a DataTable, and RequiredByRender
 * exposes a DataSet.
 */
using System;
using System.Data;
using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    public interface ITemplate
    {
        String Render(DataRow dr);

        event TemplateProcessor.ResolveExternalVariable OnResolveExternalVariable;

        event TemplateProcessor.PostProcessColumn OnPostProcessColumn;

        void ConnectVariableResolver(ITemplateVariable resolver);

        void ConnectFunctionResolver(ITemplateFunction resolver);

        void ConnectColumnResolver(ITemplateColumn resolver);

        void ConnectConfigResolver(ITemplateConfig resolver);

        ITemplateVariable VariableResolver { get; }

        ITemplateFunction FunctionResolver { get; }

        ITemplateColumn ColumnResolver { get; }

        ITemplateConfig ConfigResolver { get; }

        ConfigurationNode Config { get; }

        String Reconstruct();

        Boolean ValidateRender(DataTable dt);

        DataSet RequiredByRender { get; }
    }
}
