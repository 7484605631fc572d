/*
 * Runs the service's background monitoring loop, which sends alert e-mails about application
 * updates and the health of each supported drive. Start launches a worker thread that, once an
 * hour, checks for an application update, rescans the drives into m_device_list and calls
 * CheckDevice for each entry. Each check reads an on/off or counter value from the registry and
 * throttles repeat e-mails with a per-item date stored in the registry. Each check also fills a
 * template from the download helper and sends it with up to three tries, logging to the event log.
 * Init must run before Start, because every call goes through the stored service object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using EvnoNor.Properties;

namespace EvnoNor
{
    public class CMonitor
    {
        Thread monitorAllThread;
        /// <summary>
        /// The owning service gives access to the registry, e-mail, template, device and event-log
        /// helpers used throughout this class.
        /// </summary>
        EvnoNor m_dashboard_service;

        /// <summary>
        /// Registry value names for the alert settings. For the application and firmware alerts the
        /// value is both a switch and a counter: 0 turns the alert off, and each e-mail raises it
        /// by one until it passes the e-mail settings' max_time. Life and drive-full alerts run for
        /// any value above 0, while SMART and temperature alerts run only when it is exactly 1.
        /// </summary>
        const string m_ea_app_update_string = "ea_app_update";
        const string m_ea_fw_update_string = "ea_fw_update";
        const string m_ea_drive_full_string = "ea_drive_full";
        const string m_ea_temperature_string = "ea_temperature";
        const string m_ea_smart_string = "ea_smart";
        const string m_ea_life_string = "ea_life";

        /// <summary>
        /// m_iTotalDevices holds the raw count from Scan, including unsupported devices, while
        /// m_iTotalSupported holds how many entries made it into m_device_list.
        /// </summary>
        int m_iTotalDevices;
        int m_iTotalSupported;

        /// <summary>
        /// Rebuilt by ScanDevices on each cycle and set to null when Scan finds nothing. Its
        /// indexes skip unsupported devices, so they need not match native device indexes, and
        /// devices are reselected by devType and portId instead.
        /// </summary>
        public List<my_device_list> m_device_list;

        /// <summary>
        /// Passed to getSubjectAndBody to pick which template to load.
        /// </summary>
        public enum email_type
        {
            application_update,
            firmware_update,
            drive_full,
            temperature,
            smart,
            life
        }

        /// <summary>
        /// One scanned device plus the flags ScanDevices works out for it. Being a struct, an entry
        /// in the list is replaced whole rather than edited in place.
        /// </summary>
        public struct my_device_list
        {
            public NativeMethods.device_list dl;
            public bool isDuplicate;
            public bool isHWRaid;
            public bool isSWRaid;
        };

        /// <summary>
        /// Only stores the service and zeroes the counters; it always returns true.
        /// </summary>
        public bool Init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;
            m_iTotalDevices = 0;
            m_iTotalSupported = 0;
            return true;
        }

        /// <summary>
        /// Monitoring runs on its own thread, so the caller returns at once.
        /// </summary>
        public void Start()
        {
            monitorAllThread = new Thread(monitorAllWorker);
            monitorAllThread.Name = "monitorAllWorker";
            // A background thread, so that the process can end when the service stops.
            monitorAllThread.IsBackground = true;
            monitorAllThread.Start();
        }

        /// <summary>
        /// One cycle waits 10 s and checks for an application update, waits another 10 s and
        /// rescans, checks each device with a 10 s pause after it, and then waits an hour. The
        /// stopping flag is read only at the top of the loop, so a stop request is seen only after
        /// a whole cycle, which lasts over an hour.
        /// </summary>
        private void monitorAllWorker()
        {
            while (!m_dashboard_service.stopping)
            {
                Thread.Sleep(10 * 1000);
                checkApplicationUpdate();

                Thread.Sleep(10 * 1000);
                // The scan replaces m_device_list before the loop below reads it, so the loop
                // always works on the latest scan.
                m_iTotalSupported = ScanDevices();
                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Number of supported device: " + m_iTotalSupported, EventLogEntryType.Information);
                // The null test covers a scan that found no devices.
                for (int i = 0; m_device_list != null && i < m_device_list.Count; i++)
                {
                    // Selecting the drive first means the parameterless native queries in
                    // CheckDevice read from this drive.
                    m_dashboard_service.getSanMiddleInstance().SelectDevicebyDriveNum(m_device_list[i].dl.devType, m_device_list[i].dl.portId);
                    CheckDevice(i);
                    Thread.Sleep(10 * 1000);
                }

                Thread.Sleep(3600 * 1000); // Wait for 1 hour
            }
        }
        /// <summary>
        /// Builds the resource name by dropping the first three characters of the culture string,
        /// so "en-US" looks up "subject_US". The culture string must be at least three characters
        /// long, and the resource must exist for ToString to have an object.
        /// </summary>
        private string getSubjectForText(String current_culture)
        {
            String resourceName;
            resourceName = "subject_" + current_culture.Substring(3, current_culture.Length - 3);
            return Resources.ResourceManager.GetObject(resourceName).ToString();
        }
        /// <summary>
        /// Sends at most one application-update e-mail per call. This happens when the counter is
        /// above 0, a new version is reported, the counter is not above max_time and the throttle
        /// period for that version has passed.
        /// </summary>
        private void checkApplicationUpdate()
        {
            String strNewVersion = "";
            String subject = "";
            String body = "";
            bool isEmailPhone = false;
            int iApp = 0;

            iApp = m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_ea_app_update_string);
            if (iApp > 0)
            {

                // isNewVersion fills strNewVersion, which also names the per-version date key, so
                // each new version starts its own waiting period.
                if (m_dashboard_service.getApplicationUpdateInstance().isNewVersion(ref strNewVersion))
                {
                    // With max_time 3, the counter goes 1, 2, 3 as e-mails go out. At 4 no more
                    // are sent until a check finds no new version and resets it to 1.
                    if (iApp <= m_dashboard_service.getEmailInstance().m_application_update.max_time)
                    {
                        DateTime timerStartTime;

                        String regItem = "ea_app_update_" + strNewVersion;
                        timerStartTime = m_dashboard_service.getRegHelperInstance().GetDateKey(regItem);
                        DateTime currentTime = DateTime.Now;

                        // rv stays 0 when no date is stored (GetDateKey gives DateTime.MinValue),
                        // so the first alert goes out at once. Otherwise the alert is due once the
                        // stored date plus frequency days is not later than now. For example, sent
                        // at noon on the 1st with frequency 7, it is next due from noon on the
                        // 8th.
                        int rv = 0;
                        if (timerStartTime != DateTime.MinValue)
                        {
                            timerStartTime = timerStartTime.AddDays(m_dashboard_service.getEmailInstance().m_application_update.frequency);
                            rv = DateTime.Compare(timerStartTime, currentTime);
                        }

                        if (rv <= 0)
                        {
                            // The date is stamped before sending, so a failed send or a missing
                            // template still starts a new waiting period.
                            m_dashboard_service.getRegHelperInstance().SetDateKey(regItem, currentTime);
                            //send email

                            String current_culture = m_dashboard_service.getCurrentCulture();

                            if (m_dashboard_service.getDownloadInstance().getSubjectAndBody(email_type.application_update, current_culture, ref subject, ref body, ref isEmailPhone))
                            {
                                // A phone recipient's plain-text template only gets the unsubscribe
                                // link and a subject taken from resources. The version numbers are
                                // filled in only for the HTML e-mail.
                                if (isEmailPhone)
                                {
                                    body = body.Replace("<PARAM_1/>", m_dashboard_service.getDownloadInstance().getUnsubscribeForText());
                                    subject = getSubjectForText(current_culture);
                                }
                                else
                                {
                                    body = body.Replace("<PARAM_1/>", m_dashboard_service.getApplicationUpdateInstance().getCurrentVersion());
                                    body = body.Replace("<PARAM_2/>", strNewVersion);
                                }


                                // Up to three tries, 10 s apart. The third result is not checked,
                                // and the body is logged and the counter raised whatever the
                                // outcome.
                                if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                {
                                    m_dashboard_service.eventLog1.WriteEntry("Try 1. Failed to send email: " + "Application Update", System.Diagnostics.EventLogEntryType.Error);
                                    Thread.Sleep(10 * 1000);
                                    if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                    {
                                        m_dashboard_service.eventLog1.WriteEntry("Try 2. Failed to send email: " + "Application Update", System.Diagnostics.EventLogEntryType.Error);
                                        Thread.Sleep(10 * 1000);
                                        m_dashboard_service.getEmailInstance().send(subject, body);
                                    }
                                }
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + body, EventLogEntryType.Information);
                                m_dashboard_service.getRegHelperInstance().SetIntValueKey(m_ea_app_update_string, iApp + 1);
                            }
                            else
                            {
                                // Without a template nothing is sent and the counter stays as it
                                // is.
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Failed to get email template for application update.", EventLogEntryType.Error);
                            }
                        }

                    }
                }
                else
                {
                    // No new version resets the counter to 1, so max_time counts afresh for the
                    // next version.
                    if (iApp > 0)
                        m_dashboard_service.getRegHelperInstance().SetIntValueKey(m_ea_app_update_string, 1);
                }

            }
        }
        /// <summary>
        /// Returns how many supported devices were found and rebuilds m_device_list with only
        /// those. The list is null and the result is 0 when Scan reports zero or fewer devices.
        /// </summary>
        private int ScanDevices()
        {
            int iTotalSupported = 0;
            m_iTotalDevices = m_dashboard_service.getSanMiddleInstance().Scan();
            if (m_iTotalDevices > 0)
            {
                m_device_list = new List<my_device_list>();
                for (int i = 0; i < m_iTotalDevices; i++)
                {
                    my_device_list item = new my_device_list();
                    NativeMethods.device_list dl = m_dashboard_service.getSanMiddleInstance().GetDeviceInfo(i);
                    item.dl = dl;
                    item.isDuplicate = false;
                    item.isSWRaid = false;
                    item.isHWRaid = false;

                    // Devices not reported as supported are left out of the list entirely.
                    if (dl.supported == 1)
                    {
                        // devType 5 is marked as hardware RAID without any disk query.
                        if (item.dl.devType == 5)
                        {
                            item.isHWRaid = true;
                        }
                        else
                        {
                            // A negative select result means the device could not be selected. It
                            // is then still added, with no RAID flag set.
                            if (m_dashboard_service.getSanMiddleInstance().SelectDevicebyDriveNum(item.dl.devType, item.dl.portId) >= 0)
                            {
                                NativeMethods.DiskInfo diDiskInfo = new NativeMethods.DiskInfo();
                                m_dashboard_service.getSanMiddleInstance().GetDiskInfo(ref diDiskInfo);
                                // Any volume whose type is neither unknown nor simple marks the
                                // drive as software RAID, and the first such volume is enough.
                                for (int j = 0; j < diDiskInfo.VolumeCount; j++)
                                {
                                    if (diDiskInfo.VolumeInfos[j].type != NativeMethods.VDS_VOLUME_TYPE.VDS_VT_UNKNOWN && diDiskInfo.VolumeInfos[j].type != NativeMethods.VDS_VOLUME_TYPE.VDS_VT_SIMPLE)
                                    {
                                        item.isSWRaid = true;
                                        break;
                                    }
                                }
                            }
                        }
                        m_device_list.Add(item);
                        iTotalSupported++;
                    }
                }
                // Every pair is compared in both orders, so all entries that share a serial number
                // get isDuplicate set, not only the later ones.
                for (int i = 0; i < m_device_list.Count; i++)
                {
                    for (int j = 0; j < m_device_list.Count; j++)
                    {
                        if (i != j)
                        {
                            if (string.Compare(m_device_list[i].dl.idInfo.Serial_Num, m_device_list[j].dl.idInfo.Serial_Num) == 0)
                            {
                                my_device_list item = new my_device_list();
                                item.dl = m_device_list[i].dl;
                                item.isDuplicate = true;
                                m_device_list[i] = item;
                            }
                        }
                    }
                }
            }
            else
            {
                m_device_list = null;
            }
            return iTotalSupported;
        }
        /// <summary>
        /// Runs the alert checks for one entry of m_device_list in a fixed order: life and drive
        /// full, then firmware update, SMART and temperature, with 10 s pauses between them. Each
        /// alert throttles by a registry date key built from the drive's serial number, so the
        /// waiting period follows the drive even if its position in the list changes.
        /// </summary>
        private void CheckDevice(int i_device)
        {
            // uGB is 1024^3 bytes, so the sizes in the drive-full e-mail are in GiB.
            double uGB = m_dashboard_service.getCodeHelperInstance().uGB;
            List<string> smartId = new List<string>();
            List<string> smartName = new List<string>();
            String subject = "";
            String body = "";
            String regItem = "";

            String fw_version = "";
            bool isEmailPhone = false;

            // One timestamp serves every throttle test and every date stamp in this call.
            DateTime currentTime = DateTime.Now;

            bool isLifeOk;
            bool isFullOk;

            isLifeOk = (m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_ea_life_string) > 0);
            isFullOk = (m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_ea_drive_full_string) > 0);

            // The life and drive-full checks are skipped together when both settings are off or
            // the drive cannot be selected.
            if ((isLifeOk || isFullOk) && m_dashboard_service.getSanMiddleInstance().SelectDevicebyDriveNum(m_device_list[i_device].dl.devType, m_device_list[i_device].dl.portId) >= 0)
            {
                if (isLifeOk)
                {
                    double iLifePercent = m_dashboard_service.getSanMiddleInstance().GetLifePercentage();
                    // Only values in the range (0, 5] trigger an alert: 3.0 alerts, but 0.0 and
                    // 5.1 do not.
                    if (iLifePercent <= 5.0 && iLifePercent > 0.0)
                    {
                        DateTime timerStartTime;


                        regItem = "ea_life_" + m_device_list[i_device].dl.idInfo.Serial_Num;
                        timerStartTime = m_dashboard_service.getRegHelperInstance().GetDateKey(regItem);

                        int rv = 0;
                        if (timerStartTime != DateTime.MinValue)
                        {
                            timerStartTime = timerStartTime.AddDays(m_dashboard_service.getEmailInstance().m_life.frequency);
                            rv = DateTime.Compare(timerStartTime, currentTime);
                        }

                        if (rv <= 0)
                        {
                            m_dashboard_service.getRegHelperInstance().SetDateKey(regItem, currentTime);
                            //send email

                            String current_culture = m_dashboard_service.getCurrentCulture();

                            if (m_dashboard_service.getDownloadInstance().getSubjectAndBody(email_type.life, current_culture, ref subject, ref body, ref isEmailPhone))
                            {
                                if (isEmailPhone)
                                {
                                    body = body.Replace("<PARAM_1/>", m_dashboard_service.getDownloadInstance().getUnsubscribeForText());
                                    subject = getSubjectForText(current_culture);
                                }
                                else
                                {
                                    body = body.Replace("<PARAM_1/>", m_device_list[i_device].dl.idInfo.Model_Name);
                                    body = body.Replace("<PARAM_2/>", Environment.MachineName);
                                    body = body.Replace("<PARAM_5/>", m_device_list[i_device].dl.idInfo.Serial_Num);
                                }

                                if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                {
                                    m_dashboard_service.eventLog1.WriteEntry("Try 1. Failed to send email: " + "Life remaining", System.Diagnostics.EventLogEntryType.Error);
                                    Thread.Sleep(10 * 1000);
                                    if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                    {
                                        m_dashboard_service.eventLog1.WriteEntry("Try 2. Failed to send email: " + "Life remaining", System.Diagnostics.EventLogEntryType.Error);
                                        Thread.Sleep(10 * 1000);
                                        m_dashboard_service.getEmailInstance().send(subject, body);
                                    }
                                }
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + body, EventLogEntryType.Information);
                            }
                            else
                            {
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Failed to get email template for life remaining.", EventLogEntryType.Error);
                            }
                        }
                    }
                }

                // This pause runs only when the block above ran.
                Thread.Sleep(10 * 1000);
                if (isFullOk)
                {
                    NativeMethods.DiskInfo diDiskInfo = new NativeMethods.DiskInfo();
                    ulong ullTotalBytes = 0;
                    ulong ullTotalFreeBytes = 0;

                    if (m_dashboard_service.getSanMiddleInstance().GetDiskInfo(ref diDiskInfo) == 0)
                    {
                        // The totals add up every volume of known type on the disk.
                        for (int i = 0; i < diDiskInfo.VolumeCount; i++)
                        {
                            if (diDiskInfo.VolumeInfos[i].type != NativeMethods.VDS_VOLUME_TYPE.VDS_VT_UNKNOWN)
                            {
                                ullTotalBytes += diDiskInfo.VolumeInfos[i].TotalNumberOfBytes;
                                ullTotalFreeBytes += diDiskInfo.VolumeInfos[i].TotalNumberOfFreeBytes;
                            }
                        }

                        // The 1 GiB minimum also keeps the division away from a zero total. For
                        // example, 500 GiB total with 20 GiB free is 4%, which alerts, while 30
                        // GiB free is 6%, which does not.
                        if (ullTotalBytes >= uGB && 100.0 * ullTotalFreeBytes / ullTotalBytes <= 5.0)
                        {
                            DateTime timerStartTime;

                            regItem = "ea_drive_full_" + m_device_list[i_device].dl.idInfo.Serial_Num;
                            timerStartTime = m_dashboard_service.getRegHelperInstance().GetDateKey(regItem);

                            int rv = 0;
                            if (timerStartTime != DateTime.MinValue)
                            {
                                timerStartTime = timerStartTime.AddDays(m_dashboard_service.getEmailInstance().m_drive_full.frequency);
                                rv = DateTime.Compare(timerStartTime, currentTime);
                            }

                            if (rv <= 0)
                            {
                                m_dashboard_service.getRegHelperInstance().SetDateKey(regItem, currentTime);
                                //send email

                                String current_culture = m_dashboard_service.getCurrentCulture();
                                String free_str;
                                String total_str;

                                // The "#,0" format rounds to whole GiB and adds group separators,
                                // so 1536 GiB is written as "1,536" under a culture that groups
                                // with commas.
                                free_str = (ullTotalFreeBytes / uGB).ToString("#,0");
                                total_str = (ullTotalBytes / uGB).ToString("#,0");

                                if (m_dashboard_service.getDownloadInstance().getSubjectAndBody(email_type.drive_full, current_culture, ref subject, ref body, ref isEmailPhone))
                                {
                                    if (isEmailPhone)
                                    {
                                        body = body.Replace("<PARAM_1/>", m_dashboard_service.getDownloadInstance().getUnsubscribeForText());
                                        subject = getSubjectForText(current_culture);
                                    }
                                    else
                                    {
                                        // In this template PARAM_4 carries the machine name,
                                        // unlike the other templates.
                                        body = body.Replace("<PARAM_1/>", m_device_list[i_device].dl.idInfo.Model_Name);
                                        body = body.Replace("<PARAM_2/>", free_str);
                                        body = body.Replace("<PARAM_3/>", total_str);
                                        body = body.Replace("<PARAM_4/>", Environment.MachineName);
                                        body = body.Replace("<PARAM_5/>", m_device_list[i_device].dl.idInfo.Serial_Num);
                                    }

                                    if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                    {
                                        m_dashboard_service.eventLog1.WriteEntry("Try 1. Failed to send email: " + "Drive near full", System.Diagnostics.EventLogEntryType.Error);
                                        Thread.Sleep(10 * 1000);
                                        if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                        {
                                            m_dashboard_service.eventLog1.WriteEntry("Try 2. Failed to send email: " + "Drive near full", System.Diagnostics.EventLogEntryType.Error);
                                            Thread.Sleep(10 * 1000);
                                            m_dashboard_service.getEmailInstance().send(subject, body);
                                        }
                                    }
                                    m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + body, EventLogEntryType.Information);
                                }
                                else
                                {
                                    m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Failed to get email template for drive near full.", EventLogEntryType.Error);
                                }

                            }
                        }
                    }
                }
            }

            // The firmware check runs whether or not the drive could be selected above.
            Thread.Sleep(10 * 1000);
            int iFw;
            // The firmware counter is one value shared by all drives, so an e-mail for any drive
            // raises it, while the date key is per serial number and version.
            iFw = m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_ea_fw_update_string);
            if (iFw > 0)
            {
                // When no update is found (including when the server cannot be reached), the
                // counter goes back to 1, as for the application update.
                if (checkFirmwareUpdate(ref fw_version))
                {
                    if (iFw <= m_dashboard_service.getEmailInstance().m_firmware_update.max_time)
                    {
                        DateTime timerStartTime;


                        regItem = "ea_fw_update_" + m_device_list[i_device].dl.idInfo.Serial_Num + "_" + fw_version;
                        timerStartTime = m_dashboard_service.getRegHelperInstance().GetDateKey(regItem);

                        int rv = 0;
                        if (timerStartTime != DateTime.MinValue)
                        {
                            timerStartTime = timerStartTime.AddDays(m_dashboard_service.getEmailInstance().m_firmware_update.frequency);
                            rv = DateTime.Compare(timerStartTime, currentTime);
                        }

                        if (rv <= 0)
                        {
                            m_dashboard_service.getRegHelperInstance().SetDateKey(regItem, currentTime);
                            //send email

                            String current_culture = m_dashboard_service.getCurrentCulture();

                            if (m_dashboard_service.getDownloadInstance().getSubjectAndBody(email_type.firmware_update, current_culture, ref subject, ref body, ref isEmailPhone))
                            {
                                if (isEmailPhone)
                                {
                                    body = body.Replace("<PARAM_1/>", m_dashboard_service.getDownloadInstance().getUnsubscribeForText());
                                    subject = getSubjectForText(current_culture);
                                }
                                else
                                {
                                    body = body.Replace("<PARAM_1/>", m_device_list[i_device].dl.idInfo.Model_Name);
                                    body = body.Replace("<PARAM_2/>", Environment.MachineName);
                                    body = body.Replace("<PARAM_3/>", m_device_list[i_device].dl.idInfo.FW_Rev);
                                    body = body.Replace("<PARAM_4/>", fw_version);
                                    body = body.Replace("<PARAM_5/>", m_device_list[i_device].dl.idInfo.Serial_Num);
                                }


                                if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                {
                                    m_dashboard_service.eventLog1.WriteEntry("Try 1. Failed to send email: " + "Firmware Update", System.Diagnostics.EventLogEntryType.Error);
                                    Thread.Sleep(10 * 1000);
                                    if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                    {
                                        m_dashboard_service.eventLog1.WriteEntry("Try 2. Failed to send email: " + "Firmware Update", System.Diagnostics.EventLogEntryType.Error);
                                        Thread.Sleep(10 * 1000);
                                        m_dashboard_service.getEmailInstance().send(subject, body);
                                    }
                                }
                                // The counter is raised after the send tries, whatever their
                                // result, but not when the template is missing.
                                m_dashboard_service.getRegHelperInstance().SetIntValueKey(m_ea_fw_update_string, iFw + 1);
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + body, EventLogEntryType.Information);
                            }
                            else
                            {
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Failed to get email template for firmware update.", EventLogEntryType.Error);
                            }

                        }
                    }
                }
                else
                {
                    if (iFw > 0)
                        m_dashboard_service.getRegHelperInstance().SetIntValueKey(m_ea_fw_update_string, 1);
                }
            }

            Thread.Sleep(10 * 1000);

            // SMART alerts need the setting to be exactly 1.
            if (m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_ea_smart_string) == 1)
            {
                // isSmartOk fills the two lists in parallel, so entry i of smartId and entry i of
                // smartName describe the same attribute.
                if (isSmartOk(i_device, ref smartId, ref smartName))
                {
                    m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "SMART OK for device: " + i_device, EventLogEntryType.Information);
                }
                else
                {
                    // Each failing attribute has its own date key and its own e-mail, so three
                    // poor attributes can send three e-mails in one call.
                    for (int i = 0; i < smartId.Count; i++)
                    {
                        DateTime timerStartTime;

                        regItem = "ea_smart_" + m_device_list[i_device].dl.idInfo.Serial_Num + "_" + smartId[i];
                        timerStartTime = m_dashboard_service.getRegHelperInstance().GetDateKey(regItem);

                        int rv = 0;
                        if (timerStartTime != DateTime.MinValue)
                        {
                            timerStartTime = timerStartTime.AddDays(m_dashboard_service.getEmailInstance().m_smart.frequency);
                            rv = DateTime.Compare(timerStartTime, currentTime);
                        }

                        if (rv <= 0)
                        {
                            m_dashboard_service.getRegHelperInstance().SetDateKey(regItem, currentTime);
                            //send email

                            String current_culture = m_dashboard_service.getCurrentCulture();

                            if (m_dashboard_service.getDownloadInstance().getSubjectAndBody(email_type.smart, current_culture, ref subject, ref body, ref isEmailPhone))
                            {
                                if (isEmailPhone)
                                {
                                    body = body.Replace("<PARAM_1/>", m_dashboard_service.getDownloadInstance().getUnsubscribeForText());
                                    subject = getSubjectForText(current_culture);
                                }
                                else
                                {
                                    body = body.Replace("<PARAM_1/>", m_device_list[i_device].dl.idInfo.Model_Name);
                                    body = body.Replace("<PARAM_2/>", smartName[i]);
                                    body = body.Replace("<PARAM_3/>", smartId[i]);
                                    body = body.Replace("<PARAM_5/>", m_device_list[i_device].dl.idInfo.Serial_Num);
                                }


                                if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                {
                                    m_dashboard_service.eventLog1.WriteEntry("Try 1. Failed to send email: " + "SMART", System.Diagnostics.EventLogEntryType.Error);
                                    Thread.Sleep(10 * 1000);
                                    if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                    {
                                        m_dashboard_service.eventLog1.WriteEntry("Try 2. Failed to send email: " + "SMART", System.Diagnostics.EventLogEntryType.Error);
                                        Thread.Sleep(10 * 1000);
                                        m_dashboard_service.getEmailInstance().send(subject, body);
                                    }
                                }
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + body, EventLogEntryType.Information);
                            }
                            else
                            {
                                m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Failed to get email template for smart.", EventLogEntryType.Error);
                            }

                        }
                    }
                }
            }

            Thread.Sleep(10 * 1000);

            if (m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_ea_temperature_string) == 1)
            {
                // GetTemperature takes no device argument, so it reads the drive selected earlier,
                // either by the worker loop or at the top of this method. Readings of 70.0 or more
                // alert.
                if (m_dashboard_service.getSanMiddleInstance().GetTemperature() >= 70.0)
                {
                    DateTime timerStartTime;

                    regItem = "ea_temperature_" + m_device_list[i_device].dl.idInfo.Serial_Num;
                    timerStartTime = m_dashboard_service.getRegHelperInstance().GetDateKey(regItem);

                    int rv = 0;
                    if (timerStartTime != DateTime.MinValue)
                    {
                        timerStartTime = timerStartTime.AddDays(m_dashboard_service.getEmailInstance().m_temperature.frequency);
                        rv = DateTime.Compare(timerStartTime, currentTime);
                    }

                    if (rv <= 0)
                    {
                        m_dashboard_service.getRegHelperInstance().SetDateKey(regItem, currentTime);
                        //send email

                        String current_culture = m_dashboard_service.getCurrentCulture();

                        if (m_dashboard_service.getDownloadInstance().getSubjectAndBody(email_type.temperature, current_culture, ref subject, ref body, ref isEmailPhone))
                        {
                            if (isEmailPhone)
                            {
                                body = body.Replace("<PARAM_1/>", m_dashboard_service.getDownloadInstance().getUnsubscribeForText());
                                subject = getSubjectForText(current_culture);
                            }
                            else
                            {
                                body = body.Replace("<PARAM_1/>", m_device_list[i_device].dl.idInfo.Model_Name);
                                // The temperature template takes the machine name in PARAM_3.
                                body = body.Replace("<PARAM_3/>", Environment.MachineName);
                                body = body.Replace("<PARAM_5/>", m_device_list[i_device].dl.idInfo.Serial_Num);
                            }


                            if (!m_dashboard_service.getEmailInstance().send(subject, body))
                            {
                                m_dashboard_service.eventLog1.WriteEntry("Try 1. Failed to send email: " + "Temparature", System.Diagnostics.EventLogEntryType.Error);
                                Thread.Sleep(10 * 1000);
                                if (!m_dashboard_service.getEmailInstance().send(subject, body))
                                {
                                    m_dashboard_service.eventLog1.WriteEntry("Try 2. Failed to send email: " + "Temparature", System.Diagnostics.EventLogEntryType.Error);
                                    Thread.Sleep(10 * 1000);
                                    m_dashboard_service.getEmailInstance().send(subject, body);
                                }
                            }
                            m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + body, EventLogEntryType.Information);
                        }
                        else
                        {
                            m_dashboard_service.eventLog1.WriteEntry("DALMEVIA SSD Dashboard Service. " + "Failed to get email template for temperature.", EventLogEntryType.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without asking the drive when the URL from getListaUrl does not answer
        /// within IsConnectionAvailable's 10 s timeout. Any exception from FirmwareUpdateCheck is
        /// caught and also gives false. On true, strNewVersion holds the version that
        /// FirmwareUpdateCheck reported.
        /// </summary>
        private bool checkFirmwareUpdate(ref String strNewVersion)
        {
            String statusMessage = "";
            if (!m_dashboard_service.getCodeHelperInstance().IsConnectionAvailable(m_dashboard_service.getApplicationUpdateInstance().getListaUrl(), ref statusMessage))
            {
                return false;
            }

            bool rv;
            String progress = "";

            try
            {
                rv = m_dashboard_service.getSanMiddleInstance().FirmwareUpdateCheck(ref strNewVersion, ref progress);
            }
            catch
            {
                rv = false;
            }

            return rv;
        }

        /// <summary>
        /// Returns true, meaning no alert, when the index is out of range or GetSMARTInfo returns
        /// nonzero, and leaves the lists empty then. Otherwise it adds each attribute that is
        /// filtered, has a nonzero threshold, has bit 0 of its flags set and is rated poor, and
        /// returns false if any was added. The lists are appended to, so the caller must pass fresh
        /// lists.
        /// </summary>
        private bool isSmartOk(int i_device, ref List<string> smartId, ref List<string> smartName)
        {
            NativeMethods.SMARTAttributeInfo saiSmartAttributes = new NativeMethods.SMARTAttributeInfo();

            if (i_device >= 0 && i_device < m_device_list.Count)
            {
                if (m_dashboard_service.getSanMiddleInstance().GetSMARTInfo(ref saiSmartAttributes) != 0)
                {
                    return true;
                }

                for (int i = 0; i < saiSmartAttributes.count; i++)
                {
                    if (saiSmartAttributes.items[i].filtered == 1)
                    {
                        NativeMethods.HEALTH_STATUS_TYPE result;
                        result = saiSmartAttributes.items[i].result;
                        if (
                            ((saiSmartAttributes.items[i].attribute.threshold != 0) && ((saiSmartAttributes.items[i].attribute.flags & 0x01) != 0)) &&
                            (result == NativeMethods.HEALTH_STATUS_TYPE.HEALTH_STATUS_POOR)
                           )
                        {
                            smartName.Add(saiSmartAttributes.items[i].attribute.attr_name);
                            smartId.Add(saiSmartAttributes.items[i].attribute.id.ToString());
                        }
                    }

                }
            }

            if (smartName.Count > 0)
            {
                return false;
            }
            return true;
        }
    }
}
