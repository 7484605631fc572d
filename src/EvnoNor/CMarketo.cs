/*
 * Keeps one contact's alert and promotion preferences in step with a remote REST lead service,
 * exchanging JSON through DataContractJsonSerializer. init sets up the shared state and must run
 * first. subscribe pushes the preferences on a background thread, while isSubscribed reads them
 * back on the caller's thread. Both rely on getToken, which fetches a client-credentials token and
 * arms a one-shot timer that marks the token expired shortly before the server would. A successful
 * createOrUpdate caches the returned lead id and stores it through getRegHelperInstance, and
 * getUserId reads it back from there.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Timers;

namespace EvnoNor
{
    public class CMarketo
    {
        private EvnoNor m_dashboard_service;

        /// <summary>
        /// Each template's &lt;tag/&gt; placeholders are filled by chained string.Replace calls
        /// before every request. The token request takes identity_url from the app settings for
        /// &lt;basic_url/&gt;, while the two lead requests take rest_url.
        /// </summary>
        private string m_token_request = "<basic_url/>oauth/token?grant_type=client_credentials&client_id=<client_id/>&client_secret=<client_secret/>";
        private string m_post_request = "<basic_url/>rest/v1/leads.json?access_token=<token/>";
        private string m_get_request = "<basic_url/>rest/v1/lead/<user_id/>.json?access_token=<token/>&fields=email,subscribedSSDDashboard";

        private const string m_current_email_reg = "CurrentEmail";
        private readonly string m_identity_url = ConfigurationManager.AppSettings["identity_url"];
        private readonly string m_rest_url = ConfigurationManager.AppSettings["rest_url"];
        private const string m_leads_url = "rest/v1/leads.json";
        private const string m_current_user_id_string = "user_id";

        // Client IDs and secrets
        private const string m_client_id = "YOUR_CLIENT_ID";
        private const string m_client_secret = "YOUR_CLIENT_SECRET";

        private const string m_user_id_key = "user_id";
        private string m_token;
        private bool m_bAlerts;
        /// <summary>
        /// Sent as the lead's unsubscribed flag. It starts true in init and is overwritten by the
        /// value the server returns in isSubscribed.
        /// </summary>
        private bool m_bPromo;
        private string m_sEmail;
        /// <summary>
        /// Timer interval in milliseconds, derived from the token's expires_in in getToken.
        /// </summary>
        private double m_expires_in;
        /// <summary>
        /// Starts true in init, so the first subscribe or isSubscribed always fetches a token
        /// first.
        /// </summary>
        private bool m_is_token_expired;
        private System.Timers.Timer m_token_timer;
        /// <summary>
        /// Tells getToken whether to go straight on to createOrUpdate once a token arrives.
        /// subscribe sets it and isSubscribed clears it.
        /// </summary>
        private bool m_bCreateOrUpdate;
        /// <summary>
        /// Zero means the id is not known yet. getUserId then loads it from the reg helper.
        /// </summary>
        private int m_current_user_id;
        /// <summary>
        /// Read by callers through isProcessing to learn when the background work started by
        /// subscribe has ended.
        /// </summary>
        private bool m_is_processing;

        /// <summary>
        /// Without a Name, DataMember uses the field name as the JSON key, so the field names in
        /// these classes must match the service's keys exactly. expires_in arrives as a string and
        /// is converted in getToken.
        /// </summary>
        [DataContract]
        public class Token
        {
            [DataMember]
            internal string access_token;
            [DataMember]
            internal string token_type;
            [DataMember]
            internal string expires_in;
            [DataMember]
            internal string scope;
        }

        [DataContract]
        public class Request
        {
            [DataMember]
            internal string action;
            [DataMember]
            internal Input[] input;
        }

        [DataContract]
        public class Input
        {
            [DataMember]
            internal string email;
            [DataMember]
            internal bool unsubscribed;
            [DataMember]
            internal bool subscribedSSDDashboard;
        }

        [DataContract]
        public class Response
        {
            [DataMember]
            internal string requestId;
            [DataMember]
            internal Result[] result;
            [DataMember]
            internal bool success;
        }

        [DataContract]
        public class Result
        {
            [DataMember]
            internal int id;
            [DataMember]
            internal string status;
        }

        [DataContract]
        public class LeadResponse
        {
            [DataMember]
            internal string requestId;
            [DataMember]
            internal LeadResult[] result;
            [DataMember]
            internal bool success;
        }

        [DataContract]
        public class LeadResult
        {
            [DataMember]
            internal int id;
            [DataMember]
            internal string email;
            [DataMember]
            internal bool unsubscribed;
            [DataMember]
            internal bool subscribedSSDDashboard;
        }

        /// <summary>
        /// getToken uses m_token_timer and createOrUpdate uses m_dashboard_service, so this must
        /// run before any other call.
        /// </summary>
        public void init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;
            m_is_token_expired = true;
            m_is_processing = false;
            m_token_timer = new System.Timers.Timer();
            // With AutoReset off the timer fires once per token, and getToken restarts it whenever
            // a new token arrives.
            m_token_timer.AutoReset = false;
            m_token_timer.Elapsed += onTokenTimerEvent;
            m_bPromo = true;
            m_current_user_id = 0;
        }
        public bool isProcessing()
        {
            return m_is_processing;
        }

        public void subscribe(string sEmail, bool bAlerts)
        {
            m_bAlerts = bAlerts;
            m_sEmail = sEmail;
            m_bCreateOrUpdate = true;
            m_is_processing = true;

            // The network work runs on a new thread and this method returns at once. Callers poll
            // isProcessing(), which createOrUpdate sets back to false when it finishes, and which
            // is also cleared when no token could be fetched.
            if (m_is_token_expired)
            {
                Thread oThread = new Thread(new ThreadStart(() =>
                {
                    getToken();
                    m_is_processing = false;
                }));
                oThread.Start();
            }
            else
            {
                Thread oThread = new Thread(new ThreadStart(() =>
                {
                    createOrUpdate();
                }));
                oThread.Start();
            }
        }

        /// <summary>
        /// Clears m_token and then requests a new one. On success it sets the expiry timer and, if
        /// m_bCreateOrUpdate is set, continues into createOrUpdate on the same thread.
        /// </summary>
        void getToken()
        {
            Token oToken = new Token();
            m_token = "";

            try
            {
                string sURL = m_token_request.Replace("<basic_url/>", m_identity_url).Replace("<client_id/>", m_client_id).Replace("<client_secret/>", m_client_secret);
                HttpWebRequest oWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                oWebRequest.MaximumAutomaticRedirections = 4;
                oWebRequest.MaximumResponseHeadersLength = 4;

                HttpWebResponse oWebResponse = (HttpWebResponse)oWebRequest.GetResponse();
                Stream oResponseStream = oWebResponse.GetResponseStream();
                DataContractJsonSerializer oJSONSerializer = new DataContractJsonSerializer(typeof(Token));
                oToken = (Token)oJSONSerializer.ReadObject(oResponseStream);
                oWebResponse.Close();
            }
            catch (Exception)
            {
                // Any failure returns with m_token empty and m_is_token_expired unchanged, so the
                // next call tries to fetch a token again.
                return;
            }
            if (oToken != null)
            {
                m_token = oToken.access_token;
                // Process to run the timer a little before we expect to invalidate the token
                double dExpiresIn = Convert.ToDouble(oToken.expires_in);
                // A token with expires_in "3600" gives (3600 - 5) * 1000 = 3,595,000 ms. The timer
                // therefore fires five seconds before the server-side expiry.
                m_expires_in = (dExpiresIn-5.0) * 1000.0;
                m_is_token_expired = false;
                m_token_timer.Interval = m_expires_in;
                m_token_timer.Start();

                if (m_bCreateOrUpdate)
                {
                    createOrUpdate();
                }
            }
            else
            {
                m_token = "";
            }
        }


        /// <summary>
        /// Only raises the flag. The next subscribe or isSubscribed sees it and fetches a fresh
        /// token before calling the REST service.
        /// </summary>
        private void onTokenTimerEvent(Object source, ElapsedEventArgs e)
        {
            m_is_token_expired = true;
            m_token_timer.Stop();
        }

        /// <summary>
        /// Posts a single-lead createOrUpdate request built from m_sEmail, m_bAlerts and m_bPromo.
        /// Every path clears m_is_processing, which ends the wait of callers polling isProcessing.
        /// </summary>
        private bool createOrUpdate()
        {
            bool bResult = false;
            Response oResponse = new Response();

            // With an empty email no request is sent. bResult stays false, so nothing is stored
            // and the method returns false.
            if (m_sEmail != string.Empty)
            {
                try
                {
                    string sURL = m_post_request.Replace("<basic_url/>", m_rest_url).Replace("<token/>", m_token);
                    HttpWebRequest oWebRequest = (HttpWebRequest)WebRequest.Create(sURL);

                    // Set type to POST
                    oWebRequest.ContentType = "application/json";
                    oWebRequest.Method = "POST";

                    // Writing the body of the post request
                    StreamWriter oStreamWriter = new StreamWriter(oWebRequest.GetRequestStream());
                    Request oJSONRequest = new Request();
                    Input oInput = new Input();
                    oInput.email = m_sEmail;
                    oInput.subscribedSSDDashboard = m_bAlerts;
                    oInput.unsubscribed = m_bPromo;
                    oJSONRequest.input = new Input[] { oInput };
                    oJSONRequest.action = "createOrUpdate";
                    DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Request));

                    // The Request is serialized to memory first and then written as a UTF-8 string
                    // into the request stream. The writer is closed before GetResponse.
                    MemoryStream oMemoryStream = new MemoryStream();
                    js.WriteObject(oMemoryStream, oJSONRequest);
                    byte[] json = oMemoryStream.ToArray();
                    string body = Encoding.UTF8.GetString(json, 0, json.Length);
                    oStreamWriter.Write(body);
                    oStreamWriter.Flush();
                    oStreamWriter.Close();

                    HttpWebResponse oWebResponse = (HttpWebResponse)oWebRequest.GetResponse();
                    Stream oResponseStream = oWebResponse.GetResponseStream();
                    DataContractJsonSerializer oJSONSerializer = new DataContractJsonSerializer(typeof(Response));
                    oResponse = (Response)oJSONSerializer.ReadObject(oResponseStream);
                    oWebResponse.Close();
                    bResult = oResponse.success;
                }
                catch (Exception)
                {
                    m_is_processing = false;
                    return false;
                }
            }

            if (bResult)
            {
                // Only the first result is read, because the request carries exactly one input.
                m_current_user_id = oResponse.result[0].id;
                // Persisting the id under user_id lets getUserId recover it after the cached value
                // is lost.
                m_dashboard_service.getRegHelperInstance().SetIntValueKey(m_user_id_key, m_current_user_id);
            }

            m_is_processing = false;
            return bResult;
        }

        /// <summary>
        /// Returns the cached lead id, falling back to the reg helper while the cache still holds
        /// zero.
        /// </summary>
        public int getUserId()
        {
            if (m_current_user_id == 0)
            {
                m_current_user_id = m_dashboard_service.getRegHelperInstance().GetIntValueKey(m_user_id_key);
            }

            return m_current_user_id;
        }

        /// <summary>
        /// Looks up the lead by sUserId and returns its subscribedSSDDashboard value, also
        /// refreshing m_bPromo. It returns true when no token can be fetched or a WebException
        /// occurs. Any other exception returns false, as does an unsuccessful reply after the
        /// single retry.
        /// </summary>
        public bool isSubscribed(string sEmail, string sUserId, bool retry = true)
        {
            m_sEmail = sEmail;
            // Clearing this flag stops getToken from posting a createOrUpdate during a lookup.
            m_bCreateOrUpdate = false;

            // The token is fetched on the calling thread here, unlike in subscribe, and the lookup
            // waits for it. Without a token the subscription can't be read, so it is kept.
            if (m_is_token_expired)
            {
                getToken();
                if (String.IsNullOrEmpty(m_token))
                    return true;
            }
            
            LeadResponse oResponse = new LeadResponse();

            try
            {
                string sURL = m_get_request.Replace("<basic_url/>", m_rest_url).Replace("<user_id/>", sUserId).Replace("<token/>", m_token);
                HttpWebRequest oWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                oWebRequest.MaximumAutomaticRedirections = 4;
                oWebRequest.MaximumResponseHeadersLength = 4;

                using (HttpWebResponse oWebResponse = (HttpWebResponse)oWebRequest.GetResponse())
                {
                    Stream oResponseStream = oWebResponse.GetResponseStream();
                    DataContractJsonSerializer oJSONSerializer = new DataContractJsonSerializer(typeof(LeadResponse));
                    oResponse = (LeadResponse)oJSONSerializer.ReadObject(oResponseStream);
                }
                if (oResponse.success)
                {
                    // Get the Promotion setting to persist it on disk
                    m_bPromo = oResponse.result[0].unsubscribed;

                    // Get the Alerts setting 
                    return oResponse.result[0].subscribedSSDDashboard;
                }
                else
                {
                    // An unsuccessful reply is treated as a stale token. The flag forces one
                    // refetch, and retry=false limits the recursion to a single extra attempt.
                    if (retry)
                    {
                        m_is_token_expired = true;
                        return isSubscribed(sEmail, sUserId, false);
                    }
                }
            }
            catch (WebException)
            {
                // A network error or timeout says nothing of the subscription, so it is kept.
                return true;
            }
            catch (Exception)
            {
            }
            // Reached after an unexpected exception or a second unsuccessful reply, and reports
            // the contact as not subscribed.
            return false;
        }
    }
}
