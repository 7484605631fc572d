/*
 * Reads the installed version and the server location through the registry and code helpers,
 * builds the URL of an update list XML, and on request downloads that list and compares its
 * installer version with the installed one. init has to run first, since isNewVersion and
 * getListaUrl only read the URL and version it stores. The list is deserialized into the lista
 * type in two places: from a downloaded string in isNewVersion, and from a local file in readXML,
 * which logs and returns null on any failure.
 */
using System;
using System.Net;
using System.IO;
using System.Xml.Serialization;

namespace EvnoNor
{
    public class CApplicationUpdate
    {
        /// <summary>
        /// These path pieces are joined by plain concatenation in init, so the folder pieces carry
        /// their own trailing slash.
        /// </summary>
        private string LISTA_URL = "config/";
        private string LISTA_NAME = "lista_updater.xml";
        private string STAGE_URL = "Stage/";

        private EvnoNor m_dashboard_service;
        private WebClient webClient;
        private string m_output_directory = string.Empty;
        private string m_project_url;
        private string m_lista_url;
        /// <summary>
        /// Holds the local list path after init, then the downloaded XML text once isNewVersion has
        /// run.
        /// </summary>
        private string m_lista = string.Empty;
        private string m_current_version;

        public void init(EvnoNor dashboard_service)
        {
            m_dashboard_service = dashboard_service;
            m_output_directory = m_dashboard_service.getRegHelperInstance().GetOutputDirectory();
            m_lista = m_output_directory + LISTA_NAME;
            m_current_version = m_dashboard_service.getRegHelperInstance().GetValueKey("CurrentVersion");

            // Only the project id DBTST inserts the Stage/ folder. With server URL S and folder F,
            // the list URL is S+F+Stage/config/lista_updater.xml; otherwise it is
            // S+F+config/lista_updater.xml.
            if (String.Compare(m_dashboard_service.getRegHelperInstance().GetValueKey("PROJECTID"), "DBTST") == 0)
            {
                m_project_url = m_dashboard_service.getCodeHelperInstance().getServerURL() + m_dashboard_service.m_server_folder + STAGE_URL;
            }
            else
            {
                m_project_url = m_dashboard_service.getCodeHelperInstance().getServerURL() + m_dashboard_service.m_server_folder;
            }
            m_lista_url  = m_project_url + LISTA_URL + LISTA_NAME;
        }

        public string getListaUrl()
        {
            return m_lista_url;
        }

        private lista readXML(string strFullPath)
        {
            try
            {
                TextReader textReader = new StreamReader(strFullPath);

                XmlSerializer deserializer = new XmlSerializer(typeof(lista));
                lista list = (lista)deserializer.Deserialize(textReader);
                textReader.Close();

                return list;
            }
            catch (Exception e)
            {
                m_dashboard_service.eventLog1.WriteEntry("readXML: Exception: " + e.Message);
                return null;
            }
        }

        public string getCurrentVersion()
        {
            return m_current_version;
        }

        /// <summary>
        /// Returns true and sets version only when the listed installer version is strictly higher.
        /// It returns false and leaves version as passed in when there is no connection, the
        /// download is empty, the listed version is equal or lower, or a WebException is thrown.
        /// </summary>
        public bool isNewVersion(ref string version)
        {

            string error = "";
            if (m_dashboard_service.getCodeHelperInstance().IsConnectionAvailable(m_lista_url, ref error))
            {
                        webClient = new WebClient();
                        try
                        {
                            m_lista = webClient.DownloadString(new Uri(m_lista_url));

                            if (m_lista != String.Empty)
                            {
                                    TextReader textReader = new StringReader(m_lista);

                                    XmlSerializer deserializer = new XmlSerializer(typeof(lista));
                                    lista list = (lista)deserializer.Deserialize(textReader);
                                    listaApplication_Installer application = list.Application_Installer;
                                 
                                    textReader.Close();

                                    if (list != null)
                                    {
                                        // The versions are compared part by part, so "1.2.10"
                                        // is older than "1.3.0".
                                        Version listedVersion = new Version(application.version);
                                        Version installedVersion = new Version(m_current_version);

                                        // Equal versions are not an update: listed 2.1 against
                                        // installed 2.1 returns false.
                                        if (listedVersion > installedVersion)
                                        {
                                            version = application.version;
                                            return true;
                                        }
                                    }
                            }
                        }
                        catch (WebException e)
                        {
                            m_dashboard_service.eventLog1.WriteEntry("isNewVersion: Exception: " + e.Message);
                        }
            }
            return false;
        }
    }
}
