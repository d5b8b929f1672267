/*
 * Contract for attaching resolvers to a template: binding-object and config resolvers are added
 * plainly, while variable, function, property and untyped resolvers take an atTheTop flag that
 * defaults to false. Resolver sets can also be inherited, shared or reset.
 */
using EVRIVIK.Configuration;

namespace EVRIVIK.IO.TemplateParser
{
    public interface ITemplatePlugIns
    {
        event TemplateProcessor.ResolveConfig OnResolveTemplateConfig;

        void ConnectBindableObjectResolver(ITemplateBindingObject resolver);
        void ConnectVariableResolver(ITemplateVariable resolver, bool atTheTop = false);
        void ConnectFunctionResolver(ITemplateFunction resolver, bool atTheTop = false);
        void ConnectPropertyResolver(ITemplateProperty resolver, bool atTheTop = false);
        void ConnectConfigResolver(ITemplateConfig resolver);
        void ConnectResolver(object objResolver, bool atTheTop = false);
        void InheritResolvers(ITemplatePlugIns sourceTemplate);
        void ShareResolversWith(ITemplatePlugIns sourceTemplate);
        void ResetResolvers();
    }
}
