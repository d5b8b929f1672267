/*
 * Registers a fixed set of USB product IDs with the WDU library and keeps a list of the devices it
 * reports. The constructor fills one match-table entry per ID and hands the table, plus the
 * private DeviceAttach and DeviceDetach handlers, to WDU_Init. It then sets static product flags
 * from the requested product ID. The library later calls DeviceAttach and DeviceDetach, which
 * change PDevicesList under _hMutex, pass the device to the caller's callbacks and, on attach,
 * signal AutoEvent. Dispose frees the listed devices before it uninitialises the driver.
 */
using System;
using System.Collections;
using System.Threading;
using Jungo.wdapi_dotnet;

namespace Evrivik.IO
{
    public class DeviceManager
    {
        /// <summary>
        /// Product IDs put into the match table, each paired with the constructor's vendor ID; the
        /// wProductId argument does not limit which of these are matched.
        /// </summary>
        private static int[] _devicePids= new int[]{0x3101,0x3201,0x3301,0x4044,0x4045};
        /// <summary>
        /// Static, so every instance shares it; each attach sets it, and being auto-reset it
        /// releases one waiting thread per Set and then returns to unsignalled.
        /// </summary>
        public static AutoResetEvent AutoEvent = new AutoResetEvent(false);

        /// <summary>
        /// Static flags chosen by the constructor's switch on wProductId; an ID outside the five
        /// cases, or a failed WDU_Init, leaves them as they were.
        /// </summary>
        public static bool X3Plus;
        public static bool X3PlusEncrypted;
        public static bool TsxMonitor;
        public static bool TsxDongle;

        /// <summary>
        /// Driver handle that WDU_Init writes and that Dispose later passes to WDU_Uninit.
        /// </summary>
        IntPtr _hDriver;
        /// <summary>
        /// Holds JungoDevice objects; DeviceAttach and DeviceDetach change it only while holding
        /// _hMutex.
        /// </summary>
        public ArrayList PDevicesList;

        DUserAttachCallback _dUserAttachCb;
        DUserDetachCallback _dUserDetachCb;
        DUserPowerChangeCallbcak _dUserPowerCb;

        WDU_EVENT_TABLE     _eventTable;

        WDU_MATCH_TABLE[] _matchTableArr;

        Mutex _hMutex;
        
        public bool JungoDeviceAttached = false;
        /// <summary>
        /// Device from the latest attach; DeviceDetach sets it to null and then reuses it while
        /// searching the list.
        /// </summary>
        public JungoDevice PDev;
        
        /// <summary>
        /// Builds the match table over all five product IDs, starts the library, then sets the
        /// static flags; a nonzero WDU_Init result makes it return before the switch.
        /// </summary>
        public DeviceManager(DUserAttachCallback dAttachCb, DUserDetachCallback dDetachCb, ushort wVendorId, ushort wProductId, string sDriverName, string lic)
        {
            _matchTableArr = new WDU_MATCH_TABLE[_devicePids.Length];

            _hMutex = new Mutex();

            windrvr_decl.WD_DriverName(sDriverName);
            PDevicesList = new ArrayList();
            _dUserAttachCb += dAttachCb;
            _dUserDetachCb += dDetachCb;

            for (int index = 0; index < _devicePids.Length; index++)
            {
                _matchTableArr[index].wVendorId = wVendorId;
                _matchTableArr[index].wProductId = (ushort)_devicePids[index];
            }

            // The table wraps this instance's handlers, so the library delivers attach and detach
            // events to DeviceAttach and DeviceDetach on this object.
            _eventTable = new WDU_EVENT_TABLE(DeviceAttach, DeviceDetach);

            // Use device handling mechanism of Jungo, or implement your own using
            // the attach & detach user callback routings.
            if (wdu_lib_decl.WDU_Init(ref _hDriver, _matchTableArr, (uint)_matchTableArr.Length, ref _eventTable, lic, 1) != 0)
                return;

            // Create a mutex for the operation of the LL DLL
            _hMutex = new Mutex();

            // 0x3201 and 0x3301 both map to X3PlusEncrypted; every case sets all four flags, so
            // one call fully replaces the previous selection.
            switch (wProductId)
            {
                case 0x3101:
                    DeviceManager.X3Plus = true;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3PlusEncrypted = false;
                    break;
                case 0x3201:
                    DeviceManager.X3Plus = false;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3PlusEncrypted = true;
                    break;
                case 0x3301:
                    DeviceManager.X3Plus = false;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3PlusEncrypted = true;
                    break;
                case 0x4044:
                    DeviceManager.TsxMonitor = true;
                    DeviceManager.X3Plus = false;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.X3PlusEncrypted = false;
                    break;
                case 0x4045:
                    DeviceManager.TsxDongle = true;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3Plus = false;
                    DeviceManager.X3PlusEncrypted = false;
                    break;
            }
        }

        /// <summary>
        /// Same steps as the other constructor, but assigns the callbacks directly and also stores
        /// a power-change callback.
        /// </summary>
        public DeviceManager(DUserAttachCallback dAttachCb, DUserDetachCallback dDetachCb, DUserPowerChangeCallbcak dPowerCb, ushort wVendorId, ushort wProductId, string sDriverName, string lic)
        {
            _matchTableArr = new WDU_MATCH_TABLE[_devicePids.Length];

            // Create a mutex for the operation of the LL DLL
            _hMutex = new Mutex();

            windrvr_decl.WD_DriverName(sDriverName);
            PDevicesList = new ArrayList();
            _dUserAttachCb = dAttachCb;
            _dUserDetachCb = dDetachCb;
            _dUserPowerCb = dPowerCb;

            for (int index = 0; index < _devicePids.Length; index++)
            {
                _matchTableArr[index].wVendorId = wVendorId;
                _matchTableArr[index].wProductId = (ushort)_devicePids[index];
            }

            _eventTable = new WDU_EVENT_TABLE(DeviceAttach, DeviceDetach);

            // Use device handling mechanism of Jungo, or implement your own using
            // the attach & detach user callback routings.
            if (wdu_lib_decl.WDU_Init(ref _hDriver, _matchTableArr, (uint)_matchTableArr.Length, ref _eventTable, lic, 1) != 0)
                return;

            // Create a mutex for the operation of the LL DLL
            _hMutex = new Mutex();

            switch (wProductId)
            {
                case 0x3101:
                    DeviceManager.X3Plus = true;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3PlusEncrypted = false;
                    break;
                case 0x3201:
                    DeviceManager.X3Plus = false;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3PlusEncrypted = true;
                    break;
                case 0x3301:
                    DeviceManager.X3Plus = false;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3PlusEncrypted = true;
                    break;
                case 0x4044:
                    DeviceManager.TsxMonitor = true;
                    DeviceManager.X3Plus = false;
                    DeviceManager.TsxDongle = false;
                    DeviceManager.X3PlusEncrypted = false;
                    break;
                case 0x4045:
                    DeviceManager.TsxDongle = true;
                    DeviceManager.TsxMonitor = false;
                    DeviceManager.X3Plus = false;
                    DeviceManager.X3PlusEncrypted = false;
                    break;
            }
        }

        /// <summary>
        /// Any exception in these steps is caught and discarded, so a failure while disposing one
        /// device skips the rest, WDU_Uninit and the mutex close.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Free the devices
                for (int index = 0; index < PDevicesList.Count; index++)
                {
                    ((JungoDevice)PDevicesList[index]).Dispose();
                }
                PDevicesList.Clear();

                // Uninit the driver - best to do this only at the end of your application
                wdu_lib_decl.WDU_Uninit(_hDriver);

                // Clean up the mutex
                if (_hMutex != null)_hMutex.Close();
            }
            catch (Exception) { }
        }

        public uint GetNumOfDevicesAttached()
        {
            return (uint)PDevicesList.Count;
        }

        /// <summary>
        /// Possible Jungo Callback
        /// </summary>
        bool DeviceAttach(IntPtr hDevice, ref WDU_DEVICE pDeviceInfo, IntPtr pUserData)
        {
            // The device object is built before the mutex is taken; only the list insert is
            // locked.
            PDev = new JungoDevice(hDevice, ref pDeviceInfo);
            JungoDeviceAttached = true;

            _hMutex.WaitOne();
            PDevicesList.Add(PDev);
            _hMutex.ReleaseMutex();

            // The user callback runs after the mutex is released, so the list lock is not held
            // during it.
            _dUserAttachCb(PDev);

            // Signalled last, so a thread waiting on AutoEvent resumes only after the device is
            // listed and the user callback has returned.
            AutoEvent.Set();

            return true;
        }

        /// <summary>
        /// Possible Jungo Callback
        /// </summary>
        void DeviceDetach(IntPtr hDevice, IntPtr pUserData)
        {
            PDev = null;

            _hMutex.WaitOne();

            // Ignore if we don't have any devices stored - can happen if we get detach before closing appilication
            // proper detach AFTER device close
            if (PDevicesList.Count == 0)
            {
                // The mutex is released on this path too; each branch must release it exactly
                // once.
                _hMutex.ReleaseMutex();
                JungoDeviceAttached = false;
            }
            else
            {
                //first, find the device
                for (int index = 0; index < PDevicesList.Count; index++)
                {
                    PDev = (JungoDevice)PDevicesList[index];
                    // Devices are matched by the native handle the library passes in, compared
                    // with the handle each device stored when it was attached.
                    if (PDev.GethDevice() == hDevice)
                    {
                        break;
                    }
                }

                if (PDev != null)
                {
                    PDevicesList.Remove(PDev);

                    JungoDeviceAttached = false;
                }

                // Released before the user callback and Dispose, so neither runs while the list is
                // locked.
                _hMutex.ReleaseMutex();

                _dUserDetachCb(PDev);

                // Disposed after the user callback, so the callback still receives a live device
                // object.
                PDev.Dispose();
            }
        }
    }
}
