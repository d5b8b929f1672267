namespace EVRIVIK.Common {
    using System;


    /// <summary>
    /// Interface for ref counted objects that are shared between several users.
    /// </summary>
    public interface IRefCounted: IDisposable {
        /// <summary>
        /// Each call registers one more user of the shared object; every AddUsage should be matched
        /// by exactly one RemoveUsage.
        /// </summary>
        void AddUsage();
        void RemoveUsage();
    }
}
