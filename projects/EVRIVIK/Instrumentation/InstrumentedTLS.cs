/*
 * Thin static pass-throughs to the Thread named data slot API, giving per-thread storage: a value
 * stored with SetData is seen only by GetData on the same thread.
 */
using System;
using System.Threading;

namespace EVRIVIK.Instrumentation
{
        // Local Thread Storage
        public static class InstrumentedTLS
        {
            public static LocalDataStoreSlot AllocateNamedDataSlot(string slotName)
            {   // Allocates named slot
                return System.Threading.Thread.AllocateNamedDataSlot(slotName);
            }
            /// <summary>
            /// Returns the existing slot for the name and allocates one if none exists, whereas
            /// AllocateNamedDataSlot fails when the name is already taken.
            /// </summary>
            public static LocalDataStoreSlot GetNamedDataSlot(string slotName)
            {   // Retrieves named slot
                return System.Threading.Thread.GetNamedDataSlot(slotName);
            }
            public static void FreeNamedDataSlot(string slotName)
            {   // Frees by former name
                System.Threading.Thread.FreeNamedDataSlot(slotName);
            }
            public static void SetData(LocalDataStoreSlot slot, Object data)
            {
                System.Threading.Thread.SetData(slot, data);
            }
            public static Object GetData(LocalDataStoreSlot slot)
            {
                return System.Threading.Thread.GetData(slot);
            }
        }

}
