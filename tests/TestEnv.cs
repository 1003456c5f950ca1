/*
 * Builds an isolated environment for each test by copying the example data into a fresh temporary
 * folder, applying optional edits to google.json and platform.json, pointing MQ_LOGON_FILE at the
 * copied logon.json, and starting the Python server script on google.json. Tests then open trusted
 * sessions and build a GoogleConnector whose DirectoryService talks to that server through
 * BaseUri. Dispose stops the server and removes the folder. The assembly attribute runs tests one
 * at a time, since the environment variable is shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Services;
using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A copy of the example data in a temporary folder, the Google stand-in server started on it, and the
    /// logon setting pointed at it. Each test opens sessions the way the web app does.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly Process _server;
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "census-test-" + Guid.NewGuid().ToString("N"));
        public string BaseUri { get; }

        public TestEnv(Action<JObject> editGoogle = null, Action<JObject> editPlatform = null)
        {
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "RecordImporter", "examples", "data")))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            // Edits are written before the server starts, so it reads the edited google.json.
            Edit("google.json", editGoogle);
            Edit("platform.json", editPlatform);
            Environment.SetEnvironmentVariable("MQ_LOGON_FILE", Path.Combine(Dir, "logon.json"));

            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Root, "stubs", "google_server.py") + "\" google.json 0")
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line, then takes the last space-separated
            // word of that line as the port.
            BaseUri = "http://127.0.0.1:" + _server.StandardOutput.ReadLine().Split(' ').Last() + "/";
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // Walks upward from the build output folder until a folder holding
            // stubs/google_server.py is found.
            while (!File.Exists(Path.Combine(dir, "stubs", "google_server.py")))
            {
                // The trailing slash is trimmed so that the parent is returned: "/a/b/" becomes
                // "/a/b", which gives "/a".
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public void Edit(string file, Action<JObject> edit)
        {
            if (edit != null)
            {
                JObject data = Read(file);
                edit(data);
                File.WriteAllText(Path.Combine(Dir, file), data.ToString());
            }
        }

        public JObject Read(string file) => JObject.Parse(File.ReadAllText(Path.Combine(Dir, file)));
        /// <summary>
        /// The JSONPath filter picks the entry under devices.C01 whose deviceId equals id, reading
        /// the file fresh so that changes made by the server are seen.
        /// </summary>
        public JObject Device(string id) => (JObject)Read("google.json").SelectToken("devices.C01[?(@.deviceId == '" + id + "')]");
        public static JArray Records(JObject platform, string project) => (JArray)platform["Projects"][project]["Records"];

        public MqCensusSessionCore Open()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.True(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            return session;
        }

        public GoogleConnector Connector(MqCensusSessionCore session, int integrationID = 1) =>
            new GoogleConnector(ImportRuleCollection.Get(integrationID, session), new DirectoryService(new BaseClientService.Initializer { BaseUri = BaseUri }));

        /// <summary>Runs a job on a fresh session and saves the session, as each controller action does.</summary>
        public void Run(Action<GoogleConnector> job)
        {
            MqCensusSessionCore session = Open();
            job(Connector(session));
            // Closing the session saves it.
            session.CloseSession();
        }

        public void Dispose()
        {
            // The server is stopped first because it runs with Dir as its working folder.
            _server.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
