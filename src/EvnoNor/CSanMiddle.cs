/*
 * Forwards each drive query to the native middleware through NativeMethods, so the service never
 * calls the P/Invoke layer directly. Most methods pass arguments and results through unchanged.
 * GetDeviceInfo and FirmwareUpdateCheck set up the buffers the native side writes into. A caller
 * scans first, reads each entry by index, and selects a drive before it asks for that drive's
 * disk, life, temperature, SMART or firmware data.
 */
using System;
using System.Text;

namespace EvnoNor
{
    /// <summary>
    /// The drive layer: thin calls into the vendor's native middleware library (NativeMethods).
    /// </summary>
    public class CSanMiddle
    {
        public int Scan()
        {
            return NativeMethods.Scan();
        }

        public NativeMethods.device_list GetDeviceInfo(int index)
        {
            // The struct starts at its default values and the native call fills it through ref;
            // that call's int result is not handed back to the caller.
            NativeMethods.device_list device = new NativeMethods.device_list();
            NativeMethods.GetDeviceInfo(index, ref device);
            return device;
        }

        public int SelectDevicebyDriveNum(int devType, int portId)
        {
            return NativeMethods.SelectDevicebyDriveNum(devType, portId);
        }

        public int GetDiskInfo(ref NativeMethods.DiskInfo diskInfo)
        {
            return NativeMethods.GetDiskInfo(ref diskInfo);
        }

        public double GetLifePercentage()
        {
            return NativeMethods.GetLifePercentage();
        }

        public double GetTemperature()
        {
            return NativeMethods.GetTemperature();
        }

        public int GetSMARTInfo(ref NativeMethods.SMARTAttributeInfo smartInfo)
        {
            return NativeMethods.GetSMARTInfo(ref smartInfo);
        }

        public bool FirmwareUpdateCheck(ref string newVersion, ref string progress)
        {
            StringBuilder version = new StringBuilder(64);
            StringBuilder message = new StringBuilder(256);
            // Each capacity tells the library how much room its buffer has; any nonzero result
            // counts as true, and both strings are read back whether the check succeeded or not.
            bool rv = NativeMethods.FirmwareUpdateCheck(version, version.Capacity, message, message.Capacity) != 0;
            newVersion = version.ToString();
            progress = message.ToString();
            return rv;
        }
    }
}
