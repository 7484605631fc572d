/*
 * Shared helpers for the service: they hold the server URL, read and write text files and embedded
 * resources, test whether a URL answers, and schedule a one-shot 24-hour reset of a registry
 * value. init must run first, because logging and the timer reset go through the stored service.
 * The class also declares kernel32 calls and disk and volume control codes, and the uGB constant
 * that CMonitor uses to turn byte counts into GiB.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;

namespace EvnoNor
{
    public class CodeHelper
    {
        EvnoNor m_dashboard_service;

        public bool IsCachePolicy;
        public double hdd_mbps;
        public double usb_mbps;
        public String volumename;
        public String volumeserial;
        public String name;
        public String PNPDeviceID;

        // For CreateFile to get handle to drive
        private const int OPEN_ALWAYS = 4;
        private const int INVALID_HANDLE_VALUE = -1;

        // For CreateFile to make handle to volume
        // For DeviceIoControl to make IOCTL calls
        private const uint FSCTL_LOCK_VOLUME = 0x00090018;
        private const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
        private const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
        /// <summary>
        /// 0x80000000 is above int.MaxValue, so unchecked is needed to store that bit pattern as a
        /// negative int.
        /// </summary>
        private const int GENERIC_READ = unchecked((int)0x80000000);
        private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int OPEN_EXISTING = 3;

        private const int IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        private const int IOCTL_DISK_GET_MEDIA_TYPES = 0x70c00;
        private const int IOCTL_DISK_DELETE_DRIVE_LAYOUT = 0x0007C100;

        private const int IOCTL_DISK_SET_CACHE_INFORMATION = 508120;
        private const int IOCTL_DISK_GET_CACHE_INFORMATION = 475348;
        private const int IOCTL_DISK_GET_CACHE_SETTING = 475360;
        private const int IOCTL_DISK_SET_CACHE_SETTING = 508132;

        /// <summary>
        /// 1024 * 1024 * 1024 = 1,073,741,824 is computed in int and still fits below
        /// 2,147,483,647. Doubling it would overflow, which the compiler rejects in a constant
        /// expression.
        /// </summary>
        public double uGB = 1024 * 1024 * 1024;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetVolumeNameForVolumeMountPoint(
            string lpszVolumeMountPoint, // input volume mount point or directory
            [Out] System.Text.StringBuilder lpszVolumeName, // output volume name buffer
            uint cchBufferLength // size of output buffer
            );

        [DllImport("kernel32.dll")]
        static extern bool DeleteVolumeMountPoint(string lpszVolumeMountPoint);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr CreateFile(
            string FileName,
            uint DesiredAccess,
            uint ShareMode,
            IntPtr SecurityAttributes,
            uint CreationDisposition,
            uint FlagsAndAttributes,
            IntPtr hTemplate
            );

        [DllImport("KERNEL32", SetLastError = true)]
        public static extern bool DeviceIoControl(
            IntPtr hDevice, // handle to a volume
            uint IoControlCode, // operation to perform
            IntPtr lpInBuffer, // input buffer
            uint InBufferSize, // size of input buffer
            IntPtr lpOutBuffer, // output buffer
            uint nOutBufferSize, // size of output buffer
            ref uint lpBytesReturned, // number of bytes returned
            IntPtr lpOverlapped // OVERLAPPED structure
            );

        [DllImport("KERNEL32", SetLastError = true)]
        public static extern int CloseHandle(
            IntPtr hObject // handle to object
            );

        /// <summary>
        /// Copies the server URL from the service, which setServerURL can replace later; it always
        /// returns true.
        /// </summary>
        public bool init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;
            m_ServerURL = dashboard_service.m_server_url;
            m_dashboard_service.eventLog1.WriteEntry("CodeHelper init");
            return true;
        }

        public String m_strCurrentDir;
        public String m_strCalibrationDir;
        public String strTotalSize;

        private string m_ServerURL;

        public void setServerURL(string url)
        {
            m_ServerURL = url;
        }

        public string getServerURL()
        {
            return m_ServerURL;
        }

        public void WriteStringToFile(String strFilename, String strString)
        {
            File.WriteAllText(strFilename, strString);
        }


        public String ReadFileToString(String strFilename)
        {
            return File.ReadAllText(strFilename);
        }


        /// <summary>
        /// Returns the text of the first manifest resource whose name ends with strName, in the
        /// order GetManifestResourceNames gives, or null when none matches. The match is on the
        /// suffix, so a short name also matches a longer resource name that carries a namespace
        /// prefix.
        /// </summary>
        public String ReadResource(String strName)
        {
            String result;
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            String[] resourceNames = myAssembly.GetManifestResourceNames();
            result = null;
            foreach (String strResourceName in resourceNames)
            {
                if (strResourceName.EndsWith(strName))
                {
                    result = new System.IO.StreamReader(myAssembly.GetManifestResourceStream(strResourceName)).ReadToEnd();
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// strURL must be an absolute URI, because the Uri constructor runs outside the try. Any
        /// response that is received counts as available. A WebException gives false, and the HTTP
        /// status is logged when the server answered with an error status.
        /// </summary>
        public bool IsConnectionAvailable(String strURL, ref String strErrorMessage)
        {
            Uri myUri = new Uri(strURL);

            // Create the web request for the URL.
            WebRequest myWebRequest = WebRequest.Create(myUri);

            // Get the response.
            WebResponse myWebResponse = null;
            myWebRequest.Timeout = 10000; // 10 seconds

            try
            {
                myWebResponse = myWebRequest.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    m_dashboard_service.eventLog1.WriteEntry("IsConnectionAvailable Exception: " + ((HttpWebResponse)ex.Response).StatusCode);
                }
                // The error response is closed too, so that its connection is free again.
                if (ex.Response != null)
                    ex.Response.Close();
                return false;
            }

            if (myWebResponse != null)
            {
                myWebResponse.Close();
            }
            return true;
        }

        /// <summary>
        /// Writing 0 turns off the alert stored under item, since CMonitor treats 0 as off. For
        /// example, "ea_temperature" set to 0 stops the temperature check, which needs exactly 1.
        /// </summary>
        private void onTimer24Event(object source, ElapsedEventArgs e, String item)
        {
            m_dashboard_service.getRegHelperInstance().SetIntValueKey(item, 0);
        }

        /// <summary>
        /// One-shot timer: with AutoReset false, Elapsed fires once, 24 hours after this call. The
        /// lambda captures reg_item, so each timer resets its own value, and Elapsed is raised on a
        /// thread-pool thread.
        /// </summary>
        public void startTimer24(String reg_item)
        {
            System.Timers.Timer timer;

            timer = new System.Timers.Timer();

            timer.Interval = 24 * 3600 * 1000;//24 hours;
            timer.AutoReset = false;
            timer.Elapsed += (sender, e) => onTimer24Event(sender, e, reg_item);
            timer.Start();
        }
    }
}
