using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>                                                                                           
    /// Property examples:                                                                                  <para />            
    /// ${object.property}                                                                                  <para />            
    /// ${object[item_value].property}                                                                      <para />            
    /// ${object([access_level].property}                                                                   <para />            
    /// The post result object is the name value list with keys pointing to either directive numbers       <para />
    /// or values in the same order as the result were produced.
    /// </summary>
    public interface ITemplateProperty
    {
        /// <summary>
        /// Receives the keyword, the reference text and the value so far, and returns the value
        /// after post-processing.
        /// </summary>
        object  PostProcess(TemplateContext tc, string keyword, string strValueReference, object objCurrentValue);        
    }
}
