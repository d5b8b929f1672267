/*
 * Wraps the pipes of one USB alternate setting as JungoPipe objects, with the pipe0 argument first
 * and then one pipe per endpoint read from unmanaged memory.
 */
using System;
using System.Collections;
using Jungo.wdapi_dotnet;

namespace Evrivik.IO
{
    /// <summary>
    /// Represents all pipes in a certain alternate setting
    /// </summary>
    public class PipeList : ArrayList
    {
        internal PipeList(WDU_PIPE_INFO pPipe0, WDU_ALTERNATE_SETTING pActiveAltSetting,IntPtr hDev)
        {
            uint NumPipes = pActiveAltSetting.Descriptor.bNumEndpoints;
            uint PipeSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WDU_PIPE_INFO));

            Insert(0, new JungoPipe(pPipe0, hDev));
            
            for(uint index=0; index < NumPipes; index++)
            {
                // Entry index lives at pPipes + index*PipeSize; with a PipeSize of 20, index 2 is
                // read 40 bytes in. The list ends with bNumEndpoints+1 entries.
                JungoPipe jp = new JungoPipe((WDU_PIPE_INFO)System.Convert.ChangeType(System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)(pActiveAltSetting.pPipes.ToInt64()+index*PipeSize),typeof(WDU_PIPE_INFO)),typeof(WDU_PIPE_INFO)),hDev);
                Insert((int)index+1, jp);
            }
        }

        /// <summary>
        /// Disposes each pipe but leaves it in the list.
        /// </summary>
        internal void Dispose()
        {
            for(int i =0;i<Count;i++)
            {
                ((JungoPipe)this[i]).Dispose();
            }
        }
    }
}
