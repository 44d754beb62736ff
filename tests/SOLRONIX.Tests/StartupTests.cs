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
    }
}
