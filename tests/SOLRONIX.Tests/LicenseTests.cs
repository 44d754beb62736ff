using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Security;
using Security.Windows;
using Xunit;
using State = Security.LicenseService.LicenseState;

namespace SOLRONIX.Tests
{
    /// <summary>
    /// Starts the stand-in licence server (stubs/LicenseServer) on 127.0.0.1 on a free port for the licence tests and stops it afterwards.
    /// </summary>
    public sealed class LicenseServerFixture : IDisposable
    {
        public readonly string ApiKey = "client-" + Guid.NewGuid().ToString("N");
        public readonly string Secret = "secret-" + Guid.NewGuid().ToString("N");
        public readonly string Storage = Path.Combine(TestHost.DataRoot, "licence-server");
        public readonly string Url;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        private readonly Process _server;

        public LicenseServerFixture()
        {
            TestHost.Start(); // LicenseService's SecretService takes Globals.AddinBaseDirectory of the test data folder

            string dll = typeof(LicenseServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "LicenseServerDll").Value;
            int port = LicenseTests.FreePort();
            var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (string arg in new[] { dll, port.ToString(), Storage, ApiKey, Secret })
                start.ArgumentList.Add(arg);

            _server = new Process { StartInfo = start };
            _server.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                if (e.Data.StartsWith("listening on ")) listening.TrySetResult(true);
                else Requests.Enqueue(e.Data);
            };
            _server.Exited += (s, e) => listening.TrySetResult(false);
            _server.EnableRaisingEvents = true;
            _server.Start();
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();

            if (!listening.Task.Wait(TimeSpan.FromSeconds(30)) || !listening.Task.Result)
            {
                Dispose();
                throw new InvalidOperationException("The licence server stand-in did not start: " + dll);
            }

            Url = $"http://127.0.0.1:{port}/wp-json/aals/v1";
        }

        public void Dispose()
        {
            LicenseTests.UseServer(null, null, null); // keine Zugangsdaten zu einem beendeten Server zurücklassen
            if (!_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit(10000);
            }
            _server.Dispose();
        }
    }

    public class LicenseTests : IClassFixture<LicenseServerFixture>
    {
        private readonly LicenseServerFixture _server;
        private static string LicDir => Path.Combine(Globals.AddinBaseDirectory, ".lic");

        public LicenseTests(LicenseServerFixture server)
        {
            _server = server;
            UseServer(server.Url, server.ApiKey, server.Secret);
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Writes Creds.txt as Globals.CheckFiles places it and drops LicenseService's cached HTTP client, so the next call bootstraps these credentials.</summary>
        internal static void UseServer(string url, string apiKey, string secret)
        {
            string credsTxt = Path.Combine(LicDir, "temp", "Creds.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(credsTxt));
            File.WriteAllText(credsTxt, JsonConvert.SerializeObject(new SecretService.CredsDto { Url = url, ApiKey = apiKey, Secret = secret }));
            typeof(LicenseService).GetField("_apiClient", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        private static SecretService Secrets() => new SecretService(Globals.AddinBaseDirectory, DataProtectionScope.LocalMachine);

        internal static string ReadLog()
        {
            Logger.Flush();
            using var stream = new FileStream(Logger.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        // --- Lizenzabfrage gegen den Stand-in ---

        [Fact]
        public async Task Activate_trial_and_release_as_the_licence_manager_buttons_call_them_are_refused()
        {
            const string key = "SLX-TEST-0000-0001";
            _server.Requests.Clear();

            LicenseService.LicenseSnapshot activated = await LicenseService.ActivateAsync(key);

            Assert.Equal(State.NotFound, activated.Status);
            Assert.Equal("license_not_found", activated.ServerCode);
            Assert.False(File.Exists(Path.Combine(LicDir, "temp", "Creds.txt"))); // Klartext-Zugangsdaten wurden übernommen und gelöscht
            Assert.Equal(Globals.RevitLoginUserId, Secrets().TryLoadLicenseKey());

            LicenseService.LicenseSnapshot trial = await LicenseService.RequestTrialAsync(key, "user@example.com", "Firma");

            Assert.Equal(State.NotFound, trial.Status);
            Assert.Equal("trial_not_available", trial.ServerCode);

            Secrets().SaveBearerToken("seat-token-" + Guid.NewGuid().ToString("N")); // damit Release den Server fragt
            LicenseService.LicenseSnapshot released = await LicenseService.ReleaseAsync();

            Assert.Contains(_server.Requests, r => r.Contains("/deactivate -> 401 invalid_token"));
            Assert.Null(Secrets().TryLoadBearerToken());
            Assert.All(new[] { activated, trial, released }, s => Assert.False(s.IsActive));
            Assert.False(LicenseService.IsLicenseActive());
        }

        [Fact]
        public async Task A_stored_bearer_token_that_validate_refuses_is_deleted()
        {
            Secrets().SaveLicenseKey(Globals.RevitLoginUserId);
            Secrets().SaveBearerToken("stale-token-" + Guid.NewGuid().ToString("N"));
            _server.Requests.Clear();

            LicenseService.LicenseSnapshot snapshot = await LicenseService.UpdateAsync();

            Assert.Contains(_server.Requests, r => r.Contains("/validate -> 401 invalid_token"));
            Assert.Contains("Stored bearer token is no longer usable. Deleting token.", ReadLog());
            Assert.Null(Secrets().TryLoadBearerToken());
            Assert.False(snapshot.IsActive);
            Assert.False(LicenseService.IsLicenseActive());
        }

        [Fact]
        public async Task An_unreachable_server_leaves_the_licence_inactive()
        {
            UseServer($"http://127.0.0.1:{FreePort()}/wp-json/aals/v1", _server.ApiKey, _server.Secret);

            LicenseService.LicenseSnapshot snapshot = await LicenseService.UpdateAsync();

            Assert.Equal(State.Unknown, snapshot.Status);
            Assert.Equal("License update failed.", snapshot.ServerMessage);
            Assert.False(LicenseService.IsLicenseActive());
        }

        // --- Fehlerbericht ---

        private string StoredReport(string message) =>
            Directory.Exists(_server.Storage)
                ? Directory.GetDirectories(_server.Storage).SingleOrDefault(d =>
                    (string)JObject.Parse(File.ReadAllText(Path.Combine(d, "payload.json")))["message"] == message)
                : null;

        [Fact]
        public async Task A_bug_report_with_the_log_file_arrives_signed_with_payload_and_log()
        {
            string message = "Fehler mit Log " + Guid.NewGuid();

            ServerResponseBase response = await LicenseService.SendBugReportAsync(message, includeLogFile: true);

            Assert.True(response.Success, response.Code + ": " + response.Message);
            Assert.Equal(200, response.HttpStatusCode);
            string folder = StoredReport(message);
            Assert.NotNull(folder);
            JObject payload = JObject.Parse(File.ReadAllText(Path.Combine(folder, "payload.json")));
            Assert.Equal(Globals.RevitLoginUserId, (string)payload["user_identifier"]);
            string storedLog = File.ReadAllText(Path.Combine(folder, Path.GetFileName(Logger.LogFilePath)));
            Assert.Contains("Sending bug report.", storedLog);
            Assert.StartsWith(storedLog, ReadLog()); // die gesendete Datei ist der Anfang der laufenden Logdatei
        }

        [Fact]
        public async Task A_bug_report_without_the_log_file_arrives_with_the_payload_only()
        {
            string message = "Fehler ohne Log " + Guid.NewGuid();

            ServerResponseBase response = await LicenseService.SendBugReportAsync(message, includeLogFile: false);

            Assert.True(response.Success, response.Code + ": " + response.Message);
            string folder = StoredReport(message);
            Assert.NotNull(folder);
            Assert.Equal(new[] { "payload.json" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public async Task The_same_bug_report_signed_with_a_wrong_secret_is_refused_and_not_stored()
        {
            UseServer(_server.Url, _server.ApiKey, "wrong-" + _server.Secret);
            string message = "Fehler falsches Secret " + Guid.NewGuid();

            ServerResponseBase response = await LicenseService.SendBugReportAsync(message, includeLogFile: true);

            Assert.False(response.Success);
            Assert.Equal("invalid_signature", response.Code);
            Assert.Equal(401, response.HttpStatusCode);
            Assert.Null(StoredReport(message));
        }

        // --- Regeln des Lizenzmanager-Fensters (LicenseManagerViewModel kommt ohne WPF-Typen aus) ---

        [Theory]
        [InlineData("NotFound", true, true)]
        [InlineData("Expired", true, true)]
        [InlineData("NotFound", false, false)]
        [InlineData("Inactive", true, false)]
        public void CanStartTrial_needs_an_offered_trial_and_a_missing_or_expired_licence(string status, bool trialAvailable, bool expected)
        {
            var viewModel = new LicenseManagerViewModel();
            viewModel.ApplySnapshot(new LicenseService.LicenseSnapshot { Status = Enum.Parse<State>(status), TrialAvailable = trialAvailable });

            Assert.Equal(expected, viewModel.CanStartTrial);
        }

        // Nur das Fenster-Modell bekommt hier einen aktiven Zustand; LicenseService bleibt unberührt
        [Theory]
        [InlineData("Valid", "floating", "SLX-TEST-SEAT", true)]
        [InlineData("Valid", "single", "SLX-TEST-SEAT", false)]
        [InlineData("Valid", "", null, false)]
        [InlineData("NoMoreSeats", "floating", "SLX-TEST-SEAT", false)]
        public void IsReleaseAllowed_only_for_an_active_licence_that_is_not_user_based(string status, string type, string key, bool expected)
        {
            var viewModel = new LicenseManagerViewModel();
            viewModel.ApplySnapshot(new LicenseService.LicenseSnapshot { Status = Enum.Parse<State>(status), LicenseType = type, LicenseKey = key ?? Globals.RevitLoginUserId });

            Assert.Equal(expected, viewModel.IsReleaseAllowed);
            Assert.False(LicenseService.IsLicenseActive());
        }

        // --- Features der Serverantwort ---

        [Fact]
        public void FeatureDictionaryJsonConverter_reads_an_object_and_an_empty_array()
        {
            const string withObject = "{\"success\":false,\"code\":\"license_inactive\",\"license\":{\"status\":\"inactive\",\"features\":{\"iso\":true,\"pcf\":false}}}";
            const string withArray = "{\"success\":false,\"code\":\"license_inactive\",\"license\":{\"status\":\"inactive\",\"features\":[],\"max_seats\":3}}";

            LicenseApiResponse fromObject = JsonConvert.DeserializeObject<LicenseApiResponse>(withObject);
            LicenseApiResponse fromArray = JsonConvert.DeserializeObject<LicenseApiResponse>(withArray);

            Assert.Equal(new Dictionary<string, bool> { ["iso"] = true, ["pcf"] = false }, fromObject.License.Features);
            Assert.Empty(fromArray.License.Features);
            Assert.Equal(3, fromArray.License.MaxSeats); // das Array wurde ganz gelesen, der Rest folgt
        }
    }
}
