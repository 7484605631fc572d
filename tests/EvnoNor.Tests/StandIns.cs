/*
 * Starts local Python servers on fixed loopback ports for the xUnit tests in the "service"
 * collection, and builds EvnoNor instances against them. Environment variables point the Mono
 * registry, the event log and the drive list at a temporary folder. The constructor copies the
 * served files and starts the servers before any test runs. NewService resets the registry key,
 * leads, outbox, drive file and event logs for each test. Tests read results through Messages and
 * EventLog, and Dispose kills the servers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace EvnoNor.Tests
{
    /// <summary>
    /// xUnit creates one StandIns for every test class marked with this collection and disposes it
    /// after the last one, so those classes share the ports and folder and don't run in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Matches one JSON line of the outbox; members absent from a line stay null.
    /// </summary>
    [DataContract]
    public class Message
    {
        [DataMember] public string To;
        [DataMember] public string Body;
        [DataMember] public string Subject;
        [DataMember] public string Token;
    }

    /// <summary>
    /// The stand-ins of stubs/ on 127.0.0.1 (ports as in App.config), with a Mono file registry,
    /// a local event log and a copy of the download server's files in a temporary folder.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string ProductKey = @"Software\DALMEVIA\SSD Dashboard";
        public const string Email = "alerts@example.com";
        public static readonly string Stubs = FindStubs();
        public readonly string Root, EventLogDir, Server, Outbox, Leads, Drives, Install;
        /// <summary>
        /// Every server process started and not yet stopped, in start order; StopMarketing and
        /// Dispose work from this list.
        /// </summary>
        readonly List<Process> servers = new List<Process>();

        public StandIns()
        {
            // A new GUID per fixture keeps each run in its own folder.
            Root = Path.Combine(Path.GetTempPath(), "evnonor-tests-" + Guid.NewGuid().ToString("N"));
            EventLogDir = Path.Combine(Root, "eventlog");
            Server = Path.Combine(Root, "server");
            Outbox = Path.Combine(Root, "outbox.jsonl");
            Leads = Path.Combine(Root, "leads.json");
            Drives = Path.Combine(Root, "drives.txt");
            Install = Path.Combine(Root, "install") + "/";
            Directory.CreateDirectory(EventLogDir);
            // Server does not exist yet, so cp -r makes the copied download_server folder become
            // Server itself; Run fails the fixture on a non-zero exit.
            Run("cp", "-r", Path.Combine(Stubs, "download_server"), Server);
            string alerts = Path.Combine(Server, "ssd_dashboard/email_alerts/email_alerts.xml");
            // The copied email_alerts.xml is pointed at port 18025, where the mail script listens;
            // the file under stubs stays unchanged.
            File.WriteAllText(alerts, File.ReadAllText(alerts).Replace("127.0.0.1:8025", "127.0.0.1:18025"));
            // Set in this process before any EvnoNor is built, so its registry and event log
            // resolve inside Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Environment.SetEnvironmentVariable("SANMIDDLE_DRIVES", Drives);
            StartServer(18080, "-m", "http.server", "18080", "--bind", "127.0.0.1", "--directory", Server);
            StartServer(18025, Path.Combine(Stubs, "mail_api.py"), "18025", Outbox);
            StartMarketing();
        }

        public void StartMarketing()
        {
            StartServer(18090, Path.Combine(Stubs, "marketing.py"), "18090", Leads);
        }

        public void StopMarketing()
        {
            // Last picks the newest marketing process and throws if the list holds none.
            Process marketing = servers.Last(p => p.StartInfo.Arguments.Contains("marketing.py"));
            marketing.Kill();
            // Waiting for exit means the process is gone before a following StartMarketing starts
            // on port 18090.
            marketing.WaitForExit();
            servers.Remove(marketing);
        }

        void StartServer(int port, params string[] args)
        {
            servers.Add(Start("python3", null, args));
            // Retries a connection until the port accepts, so a call returns only once its server
            // listens; a server that never binds fails WaitFor.
            WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
        }

        /// <summary>
        /// A service as the tests use it: a fresh product key (every alert switched on, the
        /// recipient subscribed at the marketing stand-in), an empty outbox and event log, the
        /// given drives, and the parts joined by the service itself without its monitor thread.
        /// </summary>
        public EvnoNor NewService(string drives = "", string email = Email, string serverUrl = null)
        {
            // Passing false makes a missing tree no error; removing it keeps values from an
            // earlier test from carrying over.
            using (RegistryKey software = Registry.LocalMachine.CreateSubKey("Software"))
                software.DeleteSubKeyTree("DALMEVIA", false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("InstallPath", Install);
                key.SetValue("CurrentVersion", "2.0.0");
                key.SetValue("PROJECTID", "DBREL");
                key.SetValue("CurrentEmail", email);
                key.SetValue("user_id", 1, RegistryValueKind.DWord);
                foreach (string alert in new[] { "ea_app_update", "ea_fw_update", "ea_drive_full", "ea_temperature", "ea_smart", "ea_life" })
                    key.SetValue(alert, 1, RegistryValueKind.DWord);
            }
            Subscribe(email);
            File.WriteAllText(Drives, drives);
            // Emptying the .log files leaves EventLog() with only entries written after this
            // point.
            foreach (string entry in Directory.GetFiles(EventLogDir, "*.log", SearchOption.AllDirectories))
                File.Delete(entry);

            // The service names its templates' folder by the culture, which Mono takes from LANG.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
            EvnoNor service = new EvnoNor();
            // A given serverUrl replaces m_server_url after construction and before initParts
            // reads the parts.
            if (serverUrl != null)
                service.m_server_url = serverUrl;
            // initParts is reached through reflection and must return true; nothing here starts
            // the monitor thread.
            Assert.True((bool)Call(service, "initParts"));
            return service;
        }

        /// <summary>Makes the recipient the one subscribed lead, and empties the outbox.</summary>
        public void Subscribe(string email)
        {
            // The address goes into the JSON unescaped, so a quote or backslash in it would break
            // the file.
            File.WriteAllText(Leads, "{\"leads\": [{\"id\": 1, \"email\": \"" + email + "\", \"unsubscribed\": false, \"subscribedSSDDashboard\": true}]}");
            File.WriteAllText(Outbox, "");
        }

        /// <summary>Lists the version in the served update list under the server folder.</summary>
        public void Lista(string folder, string version)
        {
            // For folder "x" this gives Server/ssd_dashboard/x/lista_updater.xml; missing folders
            // are created and an earlier list is overwritten.
            string path = Path.Combine(Server, "ssd_dashboard", folder, "lista_updater.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<lista><Application_Installer><version>" + version + "</version></Application_Installer></lista>");
        }

        public List<Message> Messages()
        {
            var serializer = new DataContractJsonSerializer(typeof(Message));
            // Each non-empty line is read as its own JSON object, so the empty outbox left by
            // Subscribe yields no messages.
            return File.ReadAllLines(Outbox).Where(line => line.Length > 0)
                .Select(line => (Message)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(line)))).ToList();
        }

        public static string EventLog(string dir)
        {
            // Joins the text of every .log file under dir with newlines; a folder without logs
            // gives an empty string.
            return string.Join("\n", Directory.GetFiles(dir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public string EventLog()
        {
            return EventLog(EventLogDir);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Looks up an instance method of any visibility by name alone, so an overloaded name
            // makes GetMethod throw.
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return info.Invoke(target, args);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
        }

        public static Process Start(string file, IDictionary<string, string> environment, params string[] args)
        {
            // Each argument is wrapped in double quotes, so one holding spaces stays a single
            // argument.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (environment != null)
                foreach (var pair in environment)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            Process process = Process.Start(info);
            // Reading both pipes asynchronously into empty handlers discards the output while a
            // child that writes a lot does not stall on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void Run(string file, params string[] args)
        {
            Process process = Start(file, null, args);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>Polls until the condition holds; fails after two minutes.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // At most 1200 checks 100 ms apart, then one more check decides the assertion.
            for (int i = 0; i < 1200 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder until a parent holds stubs; at the root without
            // one, GetDirectoryName returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        public void Dispose()
        {
            // Processes are killed without waiting, then rm -rf removes Root with the registry and
            // event log files.
            foreach (Process server in servers)
                server.Kill();
            Run("rm", "-rf", Root);
        }
    }
}
