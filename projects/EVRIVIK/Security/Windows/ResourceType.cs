/*
 * Resource type codes: Any is zero, and Reserved jumps to 8, skipping 3 through 7.
 */
namespace EVRIVIK.Security.Windows {
    using System.Runtime.CompilerServices;
    using System.Security;

    //Describes the resource type
    public enum ResourceType {
        Any = 0,
        Disk = 1,
        Print = 2,
        Reserved = 8
    }
}
