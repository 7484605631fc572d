/*
 * Downloads email alert texts and the alert settings file from the email_alerts/ folder under the
 * server URL, with one subfolder per culture for the texts. getSubjectAndBody asks the email
 * helper whether the address is a phone address. If so, it fetches a single .txt body; otherwise
 * it fetches a subject, a disclaimer and an .html body, then splices the unsubscribe link into the
 * disclaimer and the disclaimer into the body. The downloaded texts pass through the m_subject,
 * m_body and m_disclaimer fields between the download and splice steps. init must run first to set
 * the folder paths.
 */
using System;
using System.Net;
using System.IO;
using System.Xml.Serialization;

namespace EvnoNor
{
    public class CDownload
    {
        private EvnoNor m_dashboard_service;

        private string m_subject = "";
        private string m_body = "";
        private string m_disclaimer = "";

        private const string m_email_alerts_xml = "email_alerts.xml";

        private const string m_email_subject_htm = "subject.html";
        private const string m_disclaimer_htm = "disclaimer.html";
        private const string m_application_update = "application_update";
        private const string m_firmware_update = "firmware_update";
        private const string m_temperature = "temperature";
        private const string m_smart = "smart";
        private const string m_drive_full = "drive_near_full";
        private const string m_life = "life_remaining";
        private const string m_unsubscribe_htm = "unsubscribe.html";
        private const string m_html = ".html";
        private const string m_text = ".txt";
        private const string EMAIL_ALERTS_URL = "email_alerts/";

        /// <summary>
        /// Prefix for the plain-text unsubscribe link; unlike the other URLs, it does not depend on
        /// the server URL or folder.
        /// </summary>
        private const string m_project_url_for_text = "http://downloads.example/";

        private const string m_subject_tag = "subject";
        private const string m_body_tag = "body";
        private const string m_url_tag = "url";

        private string m_output_folder;
        private string m_project_url;
        private WebClient webClient;

        public void init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;
            m_output_folder = m_dashboard_service.getRegHelperInstance().GetOutputDirectory();
            m_project_url = m_dashboard_service.getCodeHelperInstance().getServerURL() + m_dashboard_service.m_server_folder + EMAIL_ALERTS_URL;
        }

        /// <summary>
        /// Gives the body URL without an extension; the caller adds .html or .txt. For temperature
        /// and culture en-US it is m_project_url + en-US/temperature. A type with no case leaves
        /// the empty string, so the caller builds the bare relative Uri .html or .txt, which throws
        /// and is logged as a failed download.
        /// </summary>
        private string getBodyUrl(CMonitor.email_type type, string strCulture)
        {
            string strUrl = "";
            switch (type)
            {
                case CMonitor.email_type.application_update:
                    strUrl = m_project_url + strCulture + "/" + m_application_update;
                    break;
                case CMonitor.email_type.firmware_update:
                    strUrl = m_project_url + strCulture + "/" + m_firmware_update;
                    break;
                case CMonitor.email_type.smart:
                    strUrl = m_project_url + strCulture + "/" + m_smart;
                    break;
                case CMonitor.email_type.temperature:
                    strUrl = m_project_url + strCulture + "/" + m_temperature;
                    break;
                case CMonitor.email_type.drive_full:
                    strUrl = m_project_url + strCulture + "/" + m_drive_full;
                    break;
                case CMonitor.email_type.life:
                    strUrl = m_project_url + strCulture + "/" + m_life;
                    break;
            }
            return strUrl;
        }

        /// <summary>
        /// On the phone path only strBody and isEmailPhone are set, and strSubject is left as
        /// passed. On a false return, none of the ref arguments change.
        /// </summary>
        public bool getSubjectAndBody(CMonitor.email_type type, string current_culture, ref string strSubject, ref string strBody, ref bool isEmailPhone)
        {
            if(m_dashboard_service.getEmailInstance().isEmailPhone())
            {
                if (downloadTemplate(type, current_culture))
                {
                    strBody = m_body;
                    isEmailPhone = true;
                    return true;
                }
            }
            else if (downloadTemplates(type, current_culture))
            {
                // The unsubscribe link goes into the disclaimer before the disclaimer goes into
                // the body, so an <UNSUBSCRIBE/> tag inside the disclaimer is filled. The link
                // uses the service's current culture, not current_culture.
                m_disclaimer = m_disclaimer.Replace("<UNSUBSCRIBE/>", getUnsubscribe());

                m_body = m_body.Replace("<DISCLAIMER/>", m_disclaimer);

                strSubject = m_subject;
                strBody = m_body;
                isEmailPhone = false;
                return true;
            }
            return false;
        }

        private bool downloadTemplates(CMonitor.email_type type, string current_culture)
        {
            string bodyUrl, subjectUrl, disclaimerUrl;

            bodyUrl = getBodyUrl(type, current_culture) + m_html;
            subjectUrl = m_project_url + current_culture + "/" + m_email_subject_htm;
            disclaimerUrl = m_project_url + current_culture + "/" + m_disclaimer_htm;
            webClient = new WebClient();
            // Cleared first so that text from an earlier alert can't survive a failed or partial
            // download.
            m_body = m_subject = m_disclaimer = "";
            try
            {
                // Any failing download aborts all three, and an empty response for any of them
                // also gives false below.
                m_subject = webClient.DownloadString(new Uri(subjectUrl));
                m_disclaimer = webClient.DownloadString(new Uri(disclaimerUrl));
                m_body = webClient.DownloadString(new Uri(bodyUrl));
            }
            catch (Exception e)
            {
                m_dashboard_service.eventLog1.WriteEntry("CDownload:getBody exception: " + e.Message);
                return false;
            }

            if (m_subject != String.Empty && m_disclaimer != String.Empty && m_body != String.Empty)
            {
                return true;
            }
            return false;
        }

        private bool downloadTemplate(CMonitor.email_type type, string current_culture)
        {
            string bodyUrl;

            bodyUrl = getBodyUrl(type, current_culture) + m_text;

            webClient = new WebClient();
            m_body = "";
            try
            {
                m_body = webClient.DownloadString(new Uri(bodyUrl));
            }
            catch (Exception e)
            {
                m_dashboard_service.eventLog1.WriteEntry("CDownload:getBody exception: " + e.Message);
                return false;
            }

            if (m_body != String.Empty)
            {
                return true;
            }
            return false;
        }

        public string getUnsubscribe()
        {
            string culture = m_dashboard_service.getCurrentCulture();
            string strUnsubscribeUrl = m_project_url + culture + "/" + m_unsubscribe_htm;

            return strUnsubscribeUrl;
        }

        public string getUnsubscribeForText()
        {            
            string culture = m_dashboard_service.getCurrentCulture().ToLower();
            // Takes the lowercased culture minus its first three characters: en-US becomes us, and
            // the link ends in us.htm. A culture shorter than three characters makes Substring
            // throw.
            string strLink = m_project_url_for_text + culture.Substring(3, culture.Length - 3) + ".htm";

            return strLink;
        }

        /// <summary>
        /// Fills EmailAlerts from email_alerts.xml under the project URL, saved into the output
        /// folder. It returns false with EmailAlerts unchanged when the connection check fails or
        /// when the download or parse throws.
        /// </summary>
        public bool getAlertsConfig(ref email_alerts EmailAlerts)
        {
            string error = "";
            string strEmailAlertsXmlUrl = m_project_url + m_email_alerts_xml;
            string strEmailAlertsXmlFile = m_output_folder + m_email_alerts_xml;
            if (m_dashboard_service.getCodeHelperInstance().IsConnectionAvailable(strEmailAlertsXmlUrl, ref error))
            {
                webClient = new WebClient();
                if (File.Exists(strEmailAlertsXmlFile))
                {
                    try
                    {
                        // The old copy is removed so that the parse below reads only a fresh
                        // download. If it can't be deleted, that old copy is parsed instead and
                        // the method returns true without downloading.
                        File.Delete(strEmailAlertsXmlFile);
                    }
                    catch (Exception e)
                    {
                        m_dashboard_service.eventLog1.WriteEntry("get Alert config delete file exception:" + e.Message);

                        using (TextReader textReader = new StreamReader(strEmailAlertsXmlFile))
                        {
                            XmlSerializer deserializer = new XmlSerializer(typeof(email_alerts));
                            EmailAlerts = (email_alerts)deserializer.Deserialize(textReader);
                        }

                        return true;
                    }
                }
                try
                {
                    webClient.DownloadFile(new Uri(strEmailAlertsXmlUrl), strEmailAlertsXmlFile);

                    // If no file appears, EmailAlerts is left as passed in and the method still
                    // returns true.
                    if (File.Exists(strEmailAlertsXmlFile))
                    {
                        using (TextReader textReader = new StreamReader(strEmailAlertsXmlFile))
                        {
                            XmlSerializer deserializer = new XmlSerializer(typeof(email_alerts));
                            EmailAlerts = (email_alerts)deserializer.Deserialize(textReader);
                        }
                    }
                }
                catch (Exception e)
                {
                    m_dashboard_service.eventLog1.WriteEntry("get Alert config download file exception:" + e.Message);
                    return false;
                }
            }
            else
            {
                m_dashboard_service.eventLog1.WriteEntry("get Alert config - no internet");
                return false;
            }

            return true;
        }
    }
}
