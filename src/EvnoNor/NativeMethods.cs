/*
 * Describes the native middleware's entry points and the fixed-size structs it fills, so the
 * runtime can marshal them by value. A caller scans, reads each device_list by index, and passes
 * its devType and portId to SelectDevicebyDriveNum. After that, GetDiskInfo, GetSMARTInfo, the
 * life and temperature readings and FirmwareUpdateCheck describe that drive. Strings travel as
 * inline ANSI buffers and arrays as fixed inline blocks, so each layout here must match the native
 * one field for field.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EvnoNor
{
    /// <summary>
    /// P/Invoke declarations of the drive vendor's native middleware library and the types it
    /// fills. The per-drive calls answer for the drive last selected with SelectDevicebyDriveNum.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// With no extension given, the runtime looks the library up by platform naming; the start
        /// tests copy libSanMiddle.so next to the executable for this name.
        /// </summary>
        private const string MiddlewareLibrary = "SanMiddle";

        /// <summary>
        /// The inline arrays in DiskInfo and SMARTAttributeInfo take their lengths from these two
        /// values, so the native side must lay out exactly that many entries.
        /// </summary>
        public const int MAX_VOLUMES = 16;
        public const int MAX_SMART_ATTRIBUTES = 30;

        // The Virtual Disk Service volume types.
        public enum VDS_VOLUME_TYPE
        {
            VDS_VT_UNKNOWN = 0,
            VDS_VT_SIMPLE = 10,
            VDS_VT_SPAN = 11,
            VDS_VT_STRIPE = 12,
            VDS_VT_MIRROR = 13,
            VDS_VT_PARITY = 14
        }

        public enum HEALTH_STATUS_TYPE
        {
            HEALTH_STATUS_GOOD = 0,
            HEALTH_STATUS_POOR = 1
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ID_INFO
        {
            /// <summary>
            /// A ByValTStr field is a fixed inline buffer; a longer native string is cut so that
            /// SizeConst counts the terminating null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Serial_Num;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Model_Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string FW_Rev;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct device_list
        {
            /// <summary>
            /// devType and portId are the pair that SelectDevicebyDriveNum takes to choose this
            /// drive later.
            /// </summary>
            public int devType;
            public int portId;
            public int supported;
            public ID_INFO idInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct VolumeInfo
        {
            public VDS_VOLUME_TYPE type;
            /// <summary>
            /// Byte counts are ulong, so sizes past 4 GiB fit; the drive tests use 107374182400 for
            /// a 100 GiB volume.
            /// </summary>
            public ulong TotalNumberOfBytes;
            public ulong TotalNumberOfFreeBytes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DiskInfo
        {
            public int VolumeCount;
            /// <summary>
            /// Marshalled inline as exactly MAX_VOLUMES elements, whatever VolumeCount holds.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_VOLUMES)]
            public VolumeInfo[] VolumeInfos;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SMARTAttribute
        {
            /// <summary>
            /// A single byte holds the attribute id, such as 5 or 197 in the drive tests.
            /// </summary>
            public byte id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string attr_name;
            public int threshold;
            public int flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SMARTAttributeItem
        {
            /// <summary>
            /// The drive tests treat a poor result as an alert only when filtered is set, the
            /// threshold is nonzero and flag 0x01 is set.
            /// </summary>
            public int filtered;
            public HEALTH_STATUS_TYPE result;
            public SMARTAttribute attribute;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SMARTAttributeInfo
        {
            public int count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_SMART_ATTRIBUTES)]
            public SMARTAttributeItem[] items;
        }

        [DllImport(MiddlewareLibrary)]
        public static extern int Scan();

        [DllImport(MiddlewareLibrary)]
        public static extern int GetDeviceInfo(int index, ref device_list device);

        [DllImport(MiddlewareLibrary)]
        public static extern int SelectDevicebyDriveNum(int devType, int portId);

        [DllImport(MiddlewareLibrary)]
        public static extern int GetDiskInfo(ref DiskInfo diskInfo);

        [DllImport(MiddlewareLibrary)]
        public static extern double GetLifePercentage();

        [DllImport(MiddlewareLibrary)]
        public static extern double GetTemperature();

        [DllImport(MiddlewareLibrary)]
        public static extern int GetSMARTInfo(ref SMARTAttributeInfo smartInfo);

        /// <summary>
        /// The StringBuilders are handed over as writable ANSI buffers, and each is followed by its
        /// size so the library knows where to stop.
        /// </summary>
        [DllImport(MiddlewareLibrary, CharSet = CharSet.Ansi)]
        public static extern int FirmwareUpdateCheck(StringBuilder newVersion, int newVersionSize, StringBuilder progress, int progressSize);
    }
}
