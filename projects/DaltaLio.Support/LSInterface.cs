/*
 * Builds event names and local named-pipe addresses by joining a code with an event or service
 * name.
 */
namespace DaltaLio.Support
{
    public class LSInterface
    {
        public static string EventName(string code, string evtName)
        {
            return "OM.LS." + code + ".Event." + evtName;
        }

        public static string PipeName(string code, string service)
        {
            return "net.pipe://localhost/pipe/" + code + "/" + service;
        }




    }
}
