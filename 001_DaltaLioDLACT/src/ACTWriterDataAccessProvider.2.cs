/*
 * Provides a data access provider that declares itself a single-table writer rather than a reader,
 * by overriding how its base class sets up capacities.
 */
using System.Data.SqlClient;
using DaltaLio.DL;


namespace DaltaLio.DL.ACT
{
    public class ACTWriterDataAccessProvider : ACTDataAccessProvider
    {
        protected override global::DaltaLio.DL.DataAccessProvider.Capacity _InitCapacities()
        {
            // A new Capacity is built on each call, so callers never share one instance.
            global::DaltaLio.DL.DataAccessProvider.Capacity cap = new global::DaltaLio.DL.DataAccessProvider.Capacity();
            cap.IsReader = false;
            cap.IsWriter = true;
            cap.IsMultiTable = false;
          
            return cap;
        }
    }
}
