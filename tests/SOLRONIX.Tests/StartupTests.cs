using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRONIX.ElementEditorFolder;
using Xunit;

namespace SOLRONIX.Tests
{
    public class StartupTests
    {
        [Fact]
        public void OnStartup_on_empty_data_folder_creates_configs_and_stops_only_at_wpf()
        {
            TestHost.Start();
            Assert.IsType<FileNotFoundException>(TestHost.StartupFailure);
            Assert.Contains("Presentation", TestHost.StartupFailure.Message);
            string configs = Path.Combine(Globals.AddinBaseDirectory, "2025", "configs");
            Assert.True(File.Exists(Path.Combine(configs, "Source.json")));
            Assert.True(File.Exists(Path.Combine(configs, "SharedParameterDefinition.json")));
        }

        [Fact]
        public void CheckFiles_fills_an_empty_data_folder_once_and_keeps_what_is_there()
        {
            TestHost.Start();
            string configs = Path.Combine(Globals.AddinBaseDirectory, Globals.VersionNumber, "configs");
            string lic = Path.Combine(Globals.AddinBaseDirectory, ".lic");
            string credsTemp = Path.Combine(lic, "temp", "Creds.txt");
            // the folders of the started add-in go aside, so that CheckFiles meets an empty data folder
            var aside = new[] { configs, lic }.Where(Directory.Exists).ToList();
            aside.ForEach(d => Directory.Move(d, d + ".aside"));
            try
            {
                Globals.CheckFiles();

                var source = JObject.Parse(File.ReadAllText(Path.Combine(configs, "Source.json")));
                Assert.Contains(source["ComponentTypes"], c => (string)c["Name"] == "ELBOW");
                var sp = JsonConvert.DeserializeObject<SharedParameters>(File.ReadAllText(Path.Combine(configs, "SharedParameterDefinition.json")));
                Assert.Contains(sp.Parameters, p => p.Guid == new Guid("69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6") && p.Datatype == "TEXT");
                var creds = JObject.Parse(File.ReadAllText(credsTemp));
                Assert.Equal(new[] { "Url", "ApiKey", "Secret" }, creds.Properties().Select(p => p.Name));
                Assert.All(creds.Properties(), p => Assert.Equal("", (string)p.Value));

                // a second start keeps an edited catalogue and copies no template once the credentials were taken over
                File.WriteAllText(Path.Combine(configs, "Source.json"), "{ \"ComponentTypes\": [] }");
                File.Move(credsTemp, Path.Combine(lic, "Creds.dat"));
                Globals.CheckFiles();
                Assert.Equal("{ \"ComponentTypes\": [] }", File.ReadAllText(Path.Combine(configs, "Source.json")));
                Assert.False(File.Exists(credsTemp));
            }
            finally
            {
                foreach (var d in aside)
                {
                    if (Directory.Exists(d)) Directory.Delete(d, true);
                    Directory.Move(d + ".aside", d);
                }
            }
        }

        [Fact]
        public void FileManager_and_ConfigManager_write_defaults_and_replace_a_broken_settings_file()
        {
            TestHost.Start();
            string configs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALMEVIK", "SOLRONIX", "2025", "configs");
            Assert.Equal(configs, FileManager.Instance.ConfigsFolder);
            Assert.Equal(configs, ConfigManager.RootPath);

            // no shipped file: the defaults were written; shipped ones were extracted and read
            Assert.Equal("test", JsonConvert.DeserializeObject<MainSettings>(File.ReadAllText(Path.Combine(configs, "MainSettings.json"))).WelcomeMessage);
            foreach (var name in new[] { "PrimarySettings.json", "CacheConfig.json", "IsoSettings.json" })
                Assert.True(File.Exists(Path.Combine(configs, name)), name);
            Assert.Contains(ConfigManager.SharedParams.Parameters, p => p.Guid == new Guid("69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6"));

            // a broken settings file gives the defaults and is written anew
            string mainPath = Path.Combine(configs, "MainSettings.json");
            File.WriteAllText(mainPath, "{ \"WelcomeMessage\": ");
            Assert.Equal("test", Config.Load<MainSettings>(mainPath).WelcomeMessage);
            Assert.Equal("test", JsonConvert.DeserializeObject<MainSettings>(File.ReadAllText(mainPath)).WelcomeMessage);

            // FileManager: no overwrite when it is refused, a missing file reads empty
            Assert.False(FileManager.Instance.WriteFile(mainPath, "x", overwrite: false));
            Assert.NotEqual("x", File.ReadAllText(mainPath));
            Assert.Equal(string.Empty, FileManager.Instance.ReadFile(Path.Combine(configs, "missing.json")));
        }

        [Fact]
        public void SetLanguage_falls_back_to_English_and_GetString_answers_shipped_texts_or_the_key()
        {
            var running = TestHost.Start();
            try
            {
                // German is not shipped
                i18n.SetLanguage(new UIControlledApplication(new UIApplication(new Application("2025", LanguageType.German, "tester@example.com"))));
            }
            finally
            {
                // the test host stays the running session
                typeof(UIApplication).GetProperty("Running", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, running);
            }

            Assert.Equal("Support", i18n.GetString("PanelName_Support"));
            Assert.StartsWith("Warnings while building the components.\nSee", i18n.GetString("Warning building components.\nCheck ErrorMessage parameter."));
            Assert.Equal("[No_Such_Key]", i18n.GetString("No_Such_Key"));
        }
    }
}
