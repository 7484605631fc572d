using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;

namespace EvnoNor
{
    /// <summary>
    /// The Windows service that joins the parts: it creates each one once in OnStart, initialises
    /// them in the order their init methods need, and starts the monitor thread.
    /// </summary>
    public class EvnoNor : ServiceBase
    {
        public EventLog eventLog1;
        public bool stopping;
        public string m_server_url;
        public string m_server_folder;

        private CRegHelper m_reg_helper;
        private CodeHelper m_code_helper;
        private CDownload m_download;
        private CEmail m_email;
        private CMarketo m_marketo;
        private CApplicationUpdate m_application_update;
        private CSanMiddle m_san_middle;
        private CMonitor m_monitor;

        public EvnoNor()
        {
            ServiceName = "EvnoNor";
            eventLog1 = new EventLog();
            eventLog1.Source = ServiceName;
            eventLog1.Log = "Application";
            m_server_url = ConfigurationManager.AppSettings["server_url"];
            m_server_folder = ConfigurationManager.AppSettings["server_folder"];
        }

        static void Main()
        {
            ServiceBase.Run(new EvnoNor());
        }

        protected override void OnStart(string[] args)
        {
            if (!initParts())
            {
                Stop();
                return;
            }
            m_monitor.Start();
        }

        /// <summary>
        /// Creates each part once and initialises them in the order their init methods need.
        /// False when the product's registry key is missing: CRegHelper.Init logs why.
        /// </summary>
        private bool initParts()
        {
            stopping = false;

            m_reg_helper = new CRegHelper();
            if (!m_reg_helper.Init(this))
            {
                return false;
            }

            m_code_helper = new CodeHelper();
            m_code_helper.init(this);

            m_download = new CDownload();
            m_download.init(this);

            m_email = new CEmail();
            m_email.init(this);

            m_marketo = new CMarketo();
            m_marketo.init(this);

            m_application_update = new CApplicationUpdate();
            m_application_update.init(this);

            m_san_middle = new CSanMiddle();

            m_monitor = new CMonitor();
            return m_monitor.Init(this);
        }

        protected override void OnStop()
        {
            stopping = true;
        }

        public CRegHelper getRegHelperInstance()
        {
            return m_reg_helper;
        }

        public CodeHelper getCodeHelperInstance()
        {
            return m_code_helper;
        }

        public CDownload getDownloadInstance()
        {
            return m_download;
        }

        public CEmail getEmailInstance()
        {
            return m_email;
        }

        public CMarketo getMarketoInstance()
        {
            return m_marketo;
        }

        public CApplicationUpdate getApplicationUpdateInstance()
        {
            return m_application_update;
        }

        public CSanMiddle getSanMiddleInstance()
        {
            return m_san_middle;
        }

        /// <summary>
        /// The culture name, such as en-US: the server keeps its templates per culture name.
        /// </summary>
        public string getCurrentCulture()
        {
            return CultureInfo.CurrentCulture.Name;
        }
    }
}
