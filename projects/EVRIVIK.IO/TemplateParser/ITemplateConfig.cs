using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>                                                                  
    /// Resolver of config keys into values
    /// </summary>
    public interface ITemplateConfig
    {
        /// <summary>
        /// Turns config keys from the template into a configuration node.
        /// </summary>
        ConfigurationNode ResolveConfig(TemplateContext tc);
    }
}
