namespace EVRIVIK.IO.TemplateParser {

    //Defines an interface that a template must support.
    public interface ITemplateInvoke {
        /// <summary>
        /// Renders the template text against the given object and returns the result as a string.
        /// </summary>
        string Generate(string template, object objToRender);
    }
}
