/*
 * Supplies a configuration node to a template when asked.
 */
using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser.Legacy
{
    public interface ITemplateConfig
    {
        ConfigurationNode ResolveConfig();
    }
}
