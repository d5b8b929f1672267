/*
 * Display kinds numbered upward from Generic at zero, so Domain is 1 and Ndscontainer is 11.
 */
namespace EVRIVIK.Security.Windows {
    using System.Runtime.CompilerServices;
    using System.Security;

    //Describes the display type
    public enum ResourceDisplaytype {
        Generic = 0x0,
        Domain,
        Server,
        Share,
        File,
        Group,
        Network,
        Root,
        Shareadmin,
        Directory,
        Tree,
        Ndscontainer
    }
}
