using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;
using SOLRONIX.ElementEditorFolder;
using Xunit;

namespace SOLRONIX.Tests
{
    /// <summary>
    /// Element editor (Setup Elements) without its WPF window: selector, handler, family cache, validator,
    /// fastener serialisation and the shipped catalogue, as the window calls them.
    /// </summary>
    public class ElementEditorTests
    {
        // Zwei Bögen vom Typ "Standard", einer vom Typ "Long", ein T-Stück; zwei Stahlrohre, ein Edelstahlrohr
        private const string Model = @"{
  ""Families"": [
    { ""Name"": ""Elbow"", ""Category"": ""OST_PipeFitting"", ""Types"": [ { ""Name"": ""Standard"" }, { ""Name"": ""Long"" } ] },
    { ""Name"": ""Tee"", ""Category"": ""OST_PipeFitting"", ""Types"": [ { ""Name"": ""Standard"" } ] } ],
  ""PipeTypes"": [ { ""Name"": ""Steel"" }, { ""Name"": ""Stainless"" } ],
  ""Pipes"": [
    { ""Id"": 201, ""Type"": ""Steel"", ""Start"": [0,0,0], ""End"": [1000,0,0], ""Diameter"": 100 },
    { ""Id"": 202, ""Type"": ""Steel"", ""Start"": [0,5000,0], ""End"": [1000,5000,0], ""Diameter"": 100 },
    { ""Id"": 203, ""Type"": ""Stainless"", ""Start"": [0,9000,0], ""End"": [1000,9000,0], ""Diameter"": 100 } ],
  ""FamilyInstances"": [
    { ""Id"": 301, ""Family"": ""Elbow"", ""Type"": ""Standard"", ""Origin"": [0,0,3000],
      ""Parameters"": [ { ""Name"": ""Comments"", ""BuiltIn"": ""ALL_MODEL_INSTANCE_COMMENTS"", ""Storage"": ""String"", ""Value"": ""DN [Mark]"" },
                       { ""Name"": ""Mark"", ""Storage"": ""String"", ""Value"": ""100"" } ] },
    { ""Id"": 302, ""Family"": ""Elbow"", ""Type"": ""Standard"", ""Origin"": [0,0,6000] },
    { ""Id"": 303, ""Family"": ""Elbow"", ""Type"": ""Long"", ""Origin"": [0,0,9000] },
    { ""Id"": 304, ""Family"": ""Tee"", ""Type"": ""Standard"", ""Origin"": [0,0,12000] } ]
}";

        private static long[] Ids(IEnumerable<Element> elements) => elements.Select(e => e.Id.Value).OrderBy(v => v).ToArray();
        private static long[] Ids(ICollection<ElementId> ids) => ids.Select(i => i.Value).OrderBy(v => v).ToArray();

        [Fact]
        public void Select_on_preselected_fitting_fills_family_and_type_and_selection_follows_the_level()
        {
            UIDocument uidoc = TestHost.Open(Model);
            uidoc.Selection.SetElementIds(new List<ElementId> { new ElementId(301L) });
            var selector = new ElementSelector(uidoc);

            selector.Select(ElementSelector.SelectionLevel.Family);

            Assert.Equal(301L, selector.RootElement.Id.Value);
            Assert.Equal(new long[] { 301, 302, 303 }, Ids(selector.FamilySelection));
            Assert.Equal(new long[] { 301, 302 }, Ids(selector.TypeSelection));
            Assert.Equal(new long[] { 301, 302, 303 }, Ids(uidoc.Selection.GetElementIds()));
            selector.SelectionLevelChanged(ElementSelector.SelectionLevel.Type);
            Assert.Equal(new long[] { 301, 302 }, Ids(uidoc.Selection.GetElementIds()));
            selector.SelectionLevelChanged(ElementSelector.SelectionLevel.Element);
            Assert.Equal(new long[] { 301 }, Ids(uidoc.Selection.GetElementIds()));
        }

        [Fact]
        public void Select_by_pick_on_pipe_selects_the_pipe_type_also_at_family_level()
        {
            UIDocument uidoc = TestHost.Open(Model);
            Selection.Picks.Clear();
            Selection.Picks.Enqueue(new ElementId(202L));
            var selector = new ElementSelector(uidoc);

            selector.Select(ElementSelector.SelectionLevel.Family);

            Assert.Equal(202L, selector.RootElement.Id.Value);
            Assert.Equal(new long[] { 201, 202 }, Ids(selector.TypeSelection));
            Assert.Equal(new long[] { 201, 202 }, Ids(uidoc.Selection.GetElementIds()));
        }

        [Fact]
        public void ElementHandler_raised_writes_the_values_to_every_chosen_element()
        {
            UIDocument uidoc = TestHost.Open(Model);
            SharedParameterManager.CheckAndUpdateParameters(uidoc.Document);   // bindet PCF_ElementValues wie die Arbeitsansicht
            uidoc.Selection.SetElementIds(new List<ElementId> { new ElementId(302L) });
            var selector = new ElementSelector(uidoc);
            selector.Select(ElementSelector.SelectionLevel.Type);
            var values = new Dictionary<string, string> { ["COMPONENTTYPE"] = "ELBOW", ["SKEY"] = "ELBW", ["ITEM-DESCRIPTION"] = "Elbow 90 DN100" };

            // wie ElementEditor.Save: Befehl, Werte und Elemente setzen, dann das ExternalEvent auslösen
            var handler = new ElementHandler();
            handler.SetCommand(ElementHandler.Command.WriteElementValues);
            handler.SetElementValuesAndElements(values, selector.TypeSelection);
            ExternalEvent.Create(handler).Raise();

            Document doc = uidoc.Document;
            Assert.Equal(values, ParameterHelper.ParseElementValuesToDictionary(doc.GetElement(new ElementId(301L))));
            Assert.Equal(values, ParameterHelper.ParseElementValuesToDictionary(doc.GetElement(new ElementId(302L))));
            Assert.Empty(ParameterHelper.ParseElementValuesToDictionary(doc.GetElement(new ElementId(303L))));
        }

        [Fact]
        public void FamilyCache_on_a_new_machine_saves_and_gives_the_family_values_back_after_restart()
        {
            TestHost.Start();
            string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Globals.AppCategory, Globals.AppName, "family_cache.json");
            Assert.False(File.Exists(cacheFile));
            var flanged = new Flanged();
            flanged.SupplementaryAttributes.First(a => a.Name == "BOLT-DIA").Validator.Input = "M16";
            var values = new Dictionary<string, string> { ["COMPONENTTYPE"] = "FLANGE", ["SKEY"] = "FLWN", ["VERBINDUNGSELEMENT"] = flanged.ToString() };

            FamilyCacheHelper.SaveCache(values, "Flange WN");
            FamilyCacheHelper.FamilyCache = new Dictionary<string, string>();   // Neustart: nur die Datei bleibt
            FamilyCacheHelper.InitializeCache();

            Assert.Equal(values, ParameterHelper.ParseStringToDictionary(FamilyCacheHelper.FamilyCache["Flange WN"]));
        }

        [Fact]
        public void CustomValidator_flags_unbalanced_brackets_and_resolves_nested_placeholders()
        {
            UIDocument uidoc = TestHost.Open(Model);
            var validator = new ConfigurationManager.SupplementaryAttribute("COMPONENT-ATTRIBUTE1").Validator;
            validator.SourceElement = uidoc.Document.GetElement(new ElementId(301L));

            validator.Input = "Size [Comments";
            Assert.True(validator.HasErrors);
            Assert.Contains("Unequal number", validator.ValidationMessage);

            validator.Input = "Size [Comments] / [Unknown]";
            Assert.False(validator.HasErrors);
            Assert.Equal("Size DN 100 / [Unknown]", validator.ValidationMessage);
        }

        [Theory]
        [InlineData(typeof(Flanged))]
        [InlineData(typeof(Clamped))]
        public void Verbindungselement_is_read_back_from_its_string(Type kind)
        {
            TestHost.Start();
            var written = (Verbindungselement)Activator.CreateInstance(kind);
            int i = 0;
            foreach (var a in written.SupplementaryAttributes) a.Validator.Input = (i++ % 3 == 0) ? null : $"{a.ComponentType} {a.Name} {i}";

            Verbindungselement read = VerbindungsElementHelper.GetVerbindungselement(written.ToString());

            Assert.IsType(kind, read);
            Assert.Equal(written.SupplementaryAttributes.Select(a => (a.ComponentType, a.Name, a.Validator.Input)),
                         read.SupplementaryAttributes.Select(a => (a.ComponentType, a.Name, a.Validator.Input)));
        }

        [Fact]
        public void Shipped_catalogue_gives_each_component_type_its_skeys_with_translated_distinct_names()
        {
            TestHost.Start();
            ConfigurationManager.DeserializeAll();
            using var stream = typeof(App).Assembly.GetManifestResourceStream("SOLRONIX.resources.configs.Source.json");
            var shipped = JObject.Parse(new StreamReader(stream).ReadToEnd())["ComponentTypes"];

            Assert.Equal(shipped.Select(c => (string)c["Name"]), ConfigurationManager.ComponentTypes.Select(c => c.Name));
            Assert.Contains(ConfigurationManager.PlaceholderEndTypes, p => p.Key == "BW");
            foreach (var type in ConfigurationManager.ComponentTypes)
            {
                var keys = shipped.First(c => (string)c["Name"] == type.Name)["PossibleSKeys"]?.Select(s => (string)s["Key"]) ?? Enumerable.Empty<string>();
                Assert.Equal(keys, type.PossibleSKeys.Select(s => s.Key));
                // die Auswahl (ChooseWindow) führt die SKEYs unter ihrem übersetzten Namen
                Assert.All(type.PossibleSKeys, s => Assert.DoesNotContain("[", s.Name));
                Assert.Equal(type.PossibleSKeys.Count, type.PossibleSKeys.Select(s => s.Name).Distinct().Count());
                Assert.All(type.SupplementaryAttributes, n => Assert.Contains(ConfigurationManager.SupplementaryAttributes, a => a.Name == n));
            }

            // in der Benutzerdatei fehlen einem Typ die Attributlisten: leer, wie PCF_Builder und Elementeditor sie lesen
            string path = Path.Combine(Globals.AddinBaseDirectory, Globals.VersionNumber, "configs", "Source.json");
            string before = File.ReadAllText(path);
            try
            {
                var edited = JObject.Parse(before);
                foreach (string list in new[] { "MandatoryAttributes", "SupplementaryAttributes" }) ((JObject)edited["ComponentTypes"][0]).Remove(list);
                File.WriteAllText(path, edited.ToString());
                ConfigurationManager.DeserializeAll();
                var pipe = ConfigurationManager.ComponentTypes[0];
                Assert.DoesNotContain("CENTRE-POINT", pipe.MandatoryAttributes);
                Assert.DoesNotContain(ConfigurationManager.SupplementaryAttributes, a => pipe.SupplementaryAttributes.Contains(a.Name));
            }
            finally
            {
                File.WriteAllText(path, before);
                ConfigurationManager.DeserializeAll();
            }
        }
    }
}
