using Autodesk.Revit.UI;
using Xunit;

namespace SOLRONIX.Tests
{
    /// <summary>Iso setup (IsoSettings) and isometric generation (ExportViewModel, P3DExporter.StartP3D).</summary>
    public class IsoTests
    {
        private const string NoPlant3D = "keine Plant3D Installation gefunden!";

        // PS-100: Rohr 201 | SPLIT-POINT 301 | Rohr 202 -> zwei Subspools; PS-200: Rohr 401
        private const string Model = @"{
  ""SharedParameters"": [
    { ""Guid"": ""69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6"", ""Name"": ""PCF_ElementValues"", ""DataType"": ""TEXT"", ""Binding"": ""Instance"", ""Categories"": [ ""OST_PipeCurves"", ""OST_PipeFitting"" ] },
    { ""Guid"": ""693b12cd-8ebe-2dc3-a269-3a7046ce6ea1"", ""Name"": ""PCF_ErrorMessage"", ""DataType"": ""TEXT"", ""Binding"": ""Instance"", ""Categories"": [ ""OST_PipeCurves"", ""OST_PipeFitting"" ] },
    { ""Guid"": ""694c31e6-ada4-e59f-1ce8-300868ed53b2"", ""Name"": ""PCF_SpoolValues"", ""DataType"": ""TEXT"", ""Binding"": ""Instance"", ""Categories"": [ ""OST_PipingSystem"" ] } ],
  ""Families"": [ { ""Name"": ""SPLIT-POINT"", ""Category"": ""OST_PipeFitting"", ""Types"": [ { ""Name"": ""SPLIT-POINT"",
      ""Connectors"": [ { ""Origin"": [0,0,0], ""Direction"": [-1,0,0], ""Radius"": 50 }, { ""Origin"": [0,0,0], ""Direction"": [1,0,0], ""Radius"": 50 } ] } ] } ],
  ""PipeTypes"": [ { ""Name"": ""Steel"" } ],
  ""Systems"": [ { ""Id"": 100, ""Name"": ""PS-100"" }, { ""Id"": 110, ""Name"": ""PS-200"" } ],
  ""Pipes"": [
    { ""Id"": 201, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [-1000,0,0], ""End"": [0,0,0], ""Diameter"": 100, ""Parameters"": [ { ""Guid"": ""69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6"", ""Storage"": ""String"", ""Value"": ""COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, Rohr DN100"" } ] },
    { ""Id"": 202, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [0,0,0], ""End"": [1000,0,0], ""Diameter"": 100, ""Parameters"": [ { ""Guid"": ""69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6"", ""Storage"": ""String"", ""Value"": ""COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, Rohr DN100"" } ] },
    { ""Id"": 401, ""Type"": ""Steel"", ""System"": ""PS-200"", ""Start"": [0,500,0], ""End"": [1000,500,0], ""Diameter"": 100 } ],
  ""FamilyInstances"": [ { ""Id"": 301, ""Family"": ""SPLIT-POINT"", ""Type"": ""SPLIT-POINT"", ""System"": ""PS-100"", ""Origin"": [0,0,0] } ],
  ""Connections"": [ [201, 1, 301, 0], [301, 1, 202, 0] ]
}";

        /// <summary>Plant-3D-Projektordner mit Isometric/&lt;Vorlage&gt;/IsoConfig.xml (Schriftfeld-Tags tragen den Vorlagennamen).</summary>
        private static string ProjectFolder()
        {
            string folder = Path.Combine(TestHost.DataRoot, "p3d-" + Guid.NewGuid().ToString("N"));
            foreach (string template in new[] { "Iso A3", "Iso A4" })
            {
                Directory.CreateDirectory(Path.Combine(folder, "Isometric", template));
                File.WriteAllText(Path.Combine(folder, "Isometric", template, "IsoConfig.xml"),
                    "<IsoConfig><TitleBlock><Attributes>" +
                    "<Attribute Key=\"Index\" Tag=\"IDX\"/><Attribute Key=\"ATTR1\" Tag=\"DRAWN-" + template + "\"/>" +
                    "<Attribute Key=\"ATTR2\" Tag=\"CHECKED\"/><Attribute Key=\"ATTR3\" Tag=\"\"/>" +
                    "</Attributes></TitleBlock></IsoConfig>");
            }
            Directory.CreateDirectory(Path.Combine(folder, "Isometric", "Live Preview"));
            return folder;
        }

        [Fact]
        public void IsoSettings_reads_templates_title_block_and_output_folders_without_Plant3D()
        {
            TestHost.Start();
            var iso = new IsoSettings { ProjectFolder = ProjectFolder() };

            Assert.Equal(new[] { "Iso A3", "Iso A4" }, iso.Templates.OrderBy(t => t));
            Assert.Equal(iso.Templates.First(), iso.ProjectTemplate);
            Assert.Equal(new[] { "DRAWN-" + iso.ProjectTemplate, "CHECKED" }, iso.TitleBlockItems.Select(i => i.Tag));
            Assert.Equal(new[] { "ATTR1", "ATTR2" }, iso.TitleBlockItems.Select(i => i.Key));

            iso.IsoOutputFolder = Path.Combine(TestHost.DataRoot, "iso");
            Assert.Equal(Path.Combine(TestHost.DataRoot, "iso", "pcf"), iso.PcfOutputFolder);

            // Kein Plant 3D auf dieser Maschine
            Assert.Equal(new[] { NoPlant3D }, iso.Versions);
            Assert.Equal(NoPlant3D, iso.SelectedVersion);
            Assert.Equal("", iso.ExePath);
        }

        [Fact]
        public void IsoSettings_Save_round_trips_and_Reload_puts_back_unsaved_changes()
        {
            TestHost.Start();
            var iso = ConfigManager.Iso;
            string path = iso.GetSettingsFilePath();
            string before = File.ReadAllText(path);
            try
            {
                string project = ProjectFolder();
                iso.ProjectFolder = project;
                iso.ProjectTemplate = "Iso A4";
                iso.IsoOutputFolder = Path.Combine(TestHost.DataRoot, "out");
                iso.InternalCoordinateSystem = false;
                iso.SharedCoordinateSystem = true;
                iso.Tolerance = 3.5;
                iso.Save(); // OK im IsoSetup

                var loaded = Config.Load<IsoSettings>(path); // wie ConfigManager beim Start
                Assert.Equal(project, loaded.ProjectFolder);
                Assert.Equal("Iso A4", loaded.ProjectTemplate);
                Assert.Equal("DRAWN-Iso A4", loaded.TitleBlockItems.First().Tag);
                Assert.Equal(Path.Combine(TestHost.DataRoot, "out", "pcf"), loaded.PcfOutputFolder);
                Assert.True(loaded.SharedCoordinateSystem);
                Assert.False(loaded.InternalCoordinateSystem);
                Assert.Equal(3.5, loaded.Tolerance);

                // Änderungen im Fenster, dann Abbrechen
                iso.ProjectTemplate = "Iso A3";
                iso.IsoOutputFolder = Path.Combine(TestHost.DataRoot, "other");
                iso.InternalCoordinateSystem = true;
                iso.SharedCoordinateSystem = false;
                iso.Reload();

                Assert.Equal("Iso A4", iso.ProjectTemplate);
                Assert.Equal(Path.Combine(TestHost.DataRoot, "out", "pcf"), iso.PcfOutputFolder);
                Assert.True(iso.SharedCoordinateSystem);
                Assert.False(iso.InternalCoordinateSystem);
            }
            finally
            {
                File.WriteAllText(path, before);
                iso.Reload();
            }
        }

        [Fact]
        public void GenerateIso_lists_spools_and_StartP3D_writes_the_spool_pcf_but_PnPIso_cannot_start()
        {
            UIDocument uidoc = TestHost.Open(Model);
            var iso = ConfigManager.Iso;
            try
            {
                iso.ProjectFolder = ProjectFolder();
                iso.IsoOutputFolder = Path.Combine(TestHost.DataRoot, "iso-" + Guid.NewGuid().ToString("N"));
                iso.TitleBlockItems.First().Value = "MUSTERMANN"; // im Fenster je Lauf eingegeben

                var vm = new ExportViewModel(TestHost.Start());
                Assert.Equal(new[] { "PS-100", "PS-100-1", "PS-100-2", "PS-200" },
                    vm.Spools.Select(s => (s as SpoolElement)?.Name ?? ((SubSpoolElement)s).Name));

                var spool = (SpoolElement)vm.Spools[0];
                Assert.False(new P3DExporter().StartP3D(spool, vm));
                Assert.Equal(ExportStatus.Error, spool.ExportStatus);

                string pcf = File.ReadAllText(Path.Combine(iso.PcfOutputFolder, "PS-100.pcf"));
                Assert.Contains("PIPELINE-REFERENCE   PS-100", pcf);
                Assert.Contains("    ATTR1   MUSTERMANN", pcf);
                Assert.Contains("ISO-SPLIT-POINT", pcf);
                Assert.Contains("    COMPONENT-ATTRIBUTE99 (Revit Pipe Type)  Steel", pcf);
                Assert.Equal(2, pcf.Split('\n').Count(l => l.TrimEnd() == "PIPE"));
                Assert.Contains("    END-POINT 1000.0000 0.0000 0.0000 100.0000", pcf);
            }
            finally
            {
                iso.Reload();
            }
        }
    }
}
