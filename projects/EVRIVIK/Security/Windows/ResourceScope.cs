/*
 * Scope values numbered explicitly one through five; no member maps to zero.
 */
namespace EVRIVIK.Security.Windows {
    using System.Runtime.CompilerServices;
    using System.Security;

    public enum ResourceScope {
        Connected = 1,
        GlobalNetwork = 2,
        Remembered = 3,
        Recent = 4,
        Context = 5
    }
}
