using System.Collections.Generic;

namespace EVRIVIK.IO.TemplateParser
{
    /// <summary>
    /// How often each reference and block is used within one context of a template
    /// </summary>
    public class RefUsage
    {
        public Dictionary<string, int> DataRefs { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> ValueElmts { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> Variables { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> Functions { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> Repeaters { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> IfBlocks { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> RouteBlocks { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> WhenBlocks { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> SelectBlocks { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> NamedBranchRefs { get; set; } = new Dictionary<string, int>();

        public static void Increment(Dictionary<string, int> usage, string reference)
        {
            int count;
            usage.TryGetValue(reference, out count);
            usage[reference] = count + 1;
        }

        public bool VerifyDataRef(string dataRef)
        {
            return DataRefs.ContainsKey(dataRef);
        }
    }
}
