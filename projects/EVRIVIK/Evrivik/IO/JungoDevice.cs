using System;
using Jungo.wdapi_dotnet;

namespace Evrivik.IO
{
    public delegate void DUserAttachCallback(JungoDevice pDev);
    public delegate void DUserDetachCallback(JungoDevice pDev);
    public delegate void DUserPowerChangeCallbcak(JungoDevice pDev, uint dwPowerState);

    /// <summary>
    /// A unit attached through the driver library: its handle and description, valid until the
    /// detach callback or Dispose.
    /// </summary>
    public class JungoDevice
    {
        IntPtr _hDevice;
        public WDU_DEVICE DeviceInfo;

        public JungoDevice(IntPtr hDevice, ref WDU_DEVICE pDeviceInfo)
        {
            _hDevice = hDevice;
            DeviceInfo = pDeviceInfo;
        }

        public IntPtr GethDevice()
        {
            return _hDevice;
        }

        /// <summary>
        /// The handle belongs to the driver library, which frees it on detach or uninit.
        /// </summary>
        public void Dispose()
        {
            _hDevice = IntPtr.Zero;
        }
    }

    /// <summary>
    /// One pipe of a unit's active setting.
    /// </summary>
    public class JungoPipe
    {
        IntPtr _hDevice;
        public WDU_PIPE_INFO PipeInfo;

        internal JungoPipe(WDU_PIPE_INFO pPipe, IntPtr hDev)
        {
            PipeInfo = pPipe;
            _hDevice = hDev;
        }

        internal void Dispose()
        {
            _hDevice = IntPtr.Zero;
        }
    }
}
