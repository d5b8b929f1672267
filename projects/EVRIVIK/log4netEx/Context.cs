using System.Collections.Generic;
using log4net;

namespace EVRIVIK.log4netEx
{
    public class Context
    {
        /// <summary>
        /// Returns a snapshot copy, so later changes to the thread context do not show up in the
        /// returned dictionary.
        /// </summary>
        public static Dictionary<string, object> ThreadProperties()
        {
            Dictionary<string, object> output = new Dictionary<string, object>();
            foreach (string s in log4net.ThreadContext.Properties.GetKeys())
                output[s] = log4net.ThreadContext.Properties[s];
            return output;
        }

        /// <summary>
        /// Merges into the existing thread properties. Keys that are absent from the input are left
        /// in place, not removed.
        /// </summary>
        public static void ThreadProperties(Dictionary<string, object> input)
        {
            foreach (KeyValuePair<string, object> v in input)
                log4net.ThreadContext.Properties[v.Key] = v.Value;
        }

        /// <summary>
        /// Search for a property in the thread properties. If it does not exist, search also in the global properties.
        /// </summary>
        /// <param name="name">name of the property</param>
        /// <returns>value of the property</returns>
        public static object Property(string name)
        {
            object output;
            output = Prop(log4net.ThreadContext.Properties, name);
            // A thread value shadows a global one. A thread property explicitly set to null falls
            // through to the global value.
            if (output != null) return output;
            output = Prop(log4net.GlobalContext.Properties, name);
            return output;
        }

        /// <summary>
        /// Assign a value to a property.
        /// </summary>
        /// <param name="name">name of the property</param>
        /// <param name="value">value of the property</param>
        /// <param name="thread">true to apply to thread. false to apply globally.</param>
        public static void Property(string name, object value, bool thread = true)
        {
            var collection = thread ? (log4net.Util.ContextPropertiesBase)log4net.ThreadContext.Properties : log4net.GlobalContext.Properties;
            collection[name] = value;
        }

        private static object Prop(log4net.Util.ContextPropertiesBase collection, string name)
        {
            // Any lookup failure is turned into null, so callers cannot tell a missing property
            // from one set to null.
            try
            { return collection[name]; }
            catch { return null; }
        }
    }
}
