/*
 * Sends alert emails by posting a JSON message to a mail API, carrying an AES-encrypted,
 * time-based token. init sets a default API URL and per-alert frequency and max_time values.
 * setEmailAlertsServerUrl then replaces them from the settings file fetched through the download
 * helper, which therefore must already be initialized. send first checks that the stored address
 * is still subscribed; if not, it clears the stored address and user id and stops the service.
 * isEmailPhone is used by the download helper to choose plain-text templates for addresses whose
 * local part is a long number.
 */
using System;
using System.Net;
using System.IO;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
using System.Net.Mail;

using System.Security.Cryptography;
using System.Xml.Serialization;


namespace EvnoNor
{
    public class CEmail
    {
        /// <summary>
        /// One frequency and max_time pair per alert type; init sets defaults, and the settings
        /// file may override them.
        /// </summary>
        public struct ea_config
        {
            public int frequency;
            public int max_time;
        };

        private EvnoNor m_dashboard_service;

        private const string m_email_alerts_xml = "email_alerts.xml";
        private const string m_current_email_string = "CurrentEmail";
        private const string m_current_user_id_string = "user_id";
        private const string EMAIL_ALERTS_URL = "email_alerts/";
        private const string m_email_server_token = "<EMAIL_SERVER_TOKEN>";

        private const string m_subject_tag = "subject";
        private const string m_body_tag = "body";
        private const string m_url_tag = "url";

        /// <summary>
        /// Template copied into a local in each send; its four tags are replaced there, so this
        /// field keeps its tags.
        /// </summary>
        private string m_json_message = "{\"To\":\"<address/>\",\"Body\":\"<body/>\",\"Subject\":\"<subject/>\",\"Token\":\"<token/>\"}";
        private string m_output_folder;
        private string m_project_url;
        private string m_email_server_url;
        private email_alerts m_email_alerts;

        public ea_config m_application_update;
        public ea_config m_firmware_update;
        public ea_config m_drive_full;
        public ea_config m_temperature;
        public ea_config m_smart;
        public ea_config m_life;

        public void init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;
            m_output_folder     = m_dashboard_service.getRegHelperInstance().GetOutputDirectory();
            // Used only until setEmailAlertsServerUrl, at the end of init, reads the settings
            // file.
            m_email_server_url  = "https://mail.example/api/send"; // default
            m_project_url       = m_dashboard_service.getCodeHelperInstance().getServerURL() + m_dashboard_service.m_server_folder + EMAIL_ALERTS_URL;

            m_email_alerts      = new email_alerts();
            // Defaults kept when the settings file can't be fetched: for example,
            // application_update gets 7 and 3, and drive_full gets 30 and 0.
            m_application_update.frequency  = 7;
            m_application_update.max_time   = 3;
            m_firmware_update.frequency     = 7;
            m_firmware_update.max_time      = 3;
            m_drive_full.frequency          = 30;
            m_drive_full.max_time           = 0;
            m_temperature.frequency         = 1;
            m_temperature.max_time          = 0;
            m_smart.frequency               = 1;
            m_smart.max_time                = 0;
            m_life.frequency                = 1;
            m_life.max_time                 = 0;

            setEmailAlertsServerUrl();
        }

        public string getCurrentEmailAddress()
        {
            return m_dashboard_service.getRegHelperInstance().GetValueKey(m_current_email_string);
        }
        public int getCurrentUserId()
        {
            return m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_current_user_id_string);
        }

        // The alert settings also carry the mail API's URL.
        public void setEmailAlertsServerUrl()
        {
            // Convert.ToInt32 turns a missing (null) value into 0 and throws FormatException for
            // non-numeric text, which is not caught here. On failure, the init defaults stay,
            // including the default API URL.
            if (m_dashboard_service.getDownloadInstance().getAlertsConfig(ref m_email_alerts))
            {
                m_email_server_url              = m_email_alerts.url;
                m_application_update.frequency  = Convert.ToInt32(m_email_alerts.application_update.frequency);
                m_application_update.max_time   = Convert.ToInt32(m_email_alerts.application_update.max_time);
                m_firmware_update.frequency     = Convert.ToInt32(m_email_alerts.firmware_update.frequency);
                m_firmware_update.max_time      = Convert.ToInt32(m_email_alerts.firmware_update.max_time);
                m_drive_full.frequency          = Convert.ToInt32(m_email_alerts.drive_full.frequency);
                m_drive_full.max_time           = Convert.ToInt32(m_email_alerts.drive_full.max_time);
                m_temperature.frequency         = Convert.ToInt32(m_email_alerts.temperature.frequency);
                m_temperature.max_time          = Convert.ToInt32(m_email_alerts.temperature.max_time);
                m_smart.frequency               = Convert.ToInt32(m_email_alerts.smart.frequency);
                m_smart.max_time                = Convert.ToInt32(m_email_alerts.smart.max_time);
                m_life.frequency                = Convert.ToInt32(m_email_alerts.life.frequency);
                m_life.max_time                 = Convert.ToInt32(m_email_alerts.life.max_time);
            }
            else
            {
                m_dashboard_service.eventLog1.WriteEntry("Could not get Email Alerts Config from server. Using default values.");
            }
        }

        public string getEmailAlertsServerUrl()
        {
            return m_email_server_url;
        }

        public bool send(string strSubject, string strBody)
        {
            string strJsonMessage = m_json_message;
            string toAddress = getCurrentEmailAddress();
            // user_id is the text of an int, so it is never empty; the check below rests on the
            // address.
            string user_id = getCurrentUserId().ToString();
            if(toAddress != String.Empty && user_id  != String.Empty)
            {
                // An unsubscribed address returns true without sending, so the caller treats the
                // alert as handled while the service is stopped.
                if (!m_dashboard_service.getMarketoInstance().isSubscribed(toAddress, user_id, true))
                {
                    m_dashboard_service.getRegHelperInstance().SetValueKey(m_current_email_string, "");
                    m_dashboard_service.getRegHelperInstance().SetIntValueKey(m_current_user_id_string, 0);
                    m_dashboard_service.Stop();
                    return true;
                }
            }

            // An empty subject, body or API URL skips the request and returns false.
            if (strSubject != String.Empty && strBody != String.Empty && m_email_server_url != String.Empty)
            {
                try
                {
                    // Every status other than 200 OK, including other 2xx codes, returns false.
                    HttpWebRequest httpRequest  = (HttpWebRequest)WebRequest.Create(m_email_server_url);
                    httpRequest.ContentType     = "application/json";
                    httpRequest.Method          = "POST";
                    using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                    {
                        strJsonMessage          = strJsonMessage.Replace("<address/>", toAddress);
                        strJsonMessage          = strJsonMessage.Replace("<body/>", strBody);
                        strJsonMessage          = strJsonMessage.Replace("<subject/>", strSubject);
                        // The token is made anew for each message, so each one carries the current
                        // time.
                        strJsonMessage          = strJsonMessage.Replace("<token/>", generateToken());

                        streamWriter.Write(strJsonMessage);
                        streamWriter.Flush();
                        streamWriter.Close();

                        // GetResponse throws WebException for error statuses. The catch below
                        // turns that into false, just like a non-200 status. Each response is
                        // closed, so that its connection is free for the next message: a host
                        // allows two.
                        using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                        if(httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            return true;
                        }
                    }
                }
                catch(Exception e)
                {
                    if (e is WebException webException && webException.Response != null)
                        webException.Response.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Builds prefix + current UTC ticks + suffix, encrypts it with the fixed key and IV, and
        /// returns it as Base64. Ticks count 100-nanosecond steps, so calls at different moments
        /// give different tokens. Any failure, such as invalid Base64, is logged and gives an empty
        /// string, which send then puts in the token field.
        /// </summary>
        public string generateToken()
        {
            string strToken         = String.Empty;
            string serverPayload    = "<TOKEN_PREFIX>" + DateTime.UtcNow.Ticks.ToString() + "<TOKEN_SUFFIX>";
            string keyBase64 = "<AES_KEY_BASE64>";
            string ivBase64  = "<AES_IV_BASE64>";
            try
            {
                Byte[] key = Convert.FromBase64String(keyBase64);
                Byte[] iv = Convert.FromBase64String(ivBase64);
                strToken = Convert.ToBase64String(EncryptStringToBytes_Aes(serverPayload, key, iv));
            }
            catch(Exception e)
            {
                m_dashboard_service.eventLog1.WriteEntry("Could not generate token: Exception - " + e.Message);
            }

            return strToken;
        }

        /// <summary>
        /// Uses AES with the library defaults of CBC mode and PKCS7 padding, so the output length
        /// is a multiple of 16 bytes: a 20-character ASCII payload gives 32 bytes.
        /// </summary>
        static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("Key");
            byte[] encrypted;

            // Create an AesCryptoServiceProvider object
            // with the specified key and IV.
            using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // Read only after the StreamWriter is disposed, which closes the
                        // CryptoStream and writes the final padded block; reading inside the
                        // writer's block would miss it.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// True only when the address has a local part before @ that is longer than eight
        /// characters and parses as a double in the current culture. 123456789@host gives
        /// 123456789, nine characters, so true; 12345678@host has eight and gives false. An address
        /// starting with @ or lacking one gives false.
        /// </summary>
        public bool isEmailPhone()
        {
            double number;
            int pos;
            bool isDouble = false;
            string parsedEmail = String.Empty;
            string curEmail = getCurrentEmailAddress();
            pos = curEmail.IndexOf("@");
            if (pos > 0)
            {
                parsedEmail = curEmail.Substring(0, pos);
                if (parsedEmail.Length > 8)
                {
                    isDouble = Double.TryParse(parsedEmail, out number);
                }
            }

            return isDouble;
        }
    }
}
