using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace SOLRONIX.Tests
{
    /// <summary>The 3D working view with its template and filters, the shared parameters, the model check with its colours, the element-info commands and the parameter placeholders.</summary>
    public class WorkingViewTests
    {
        private static readonly Guid ElementValuesGuid = new Guid("69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6");
        private static readonly Guid CheckResultGuid = new Guid("693b12cd-8ebe-2dc3-a269-3a7046ce6ea1");

        // Rohr 201 -> Bogen 301 -> Rohr 202 -> SPLIT-POINT 302, Generisches Modell 303 (keine Rohrleitungskategorie).
        // Die Rohre tragen die gegebenen Element-Werte, der Bogen trägt nichts. Dazu ein Revit-Link 401.
        private static string Model(string pipeValues = "", string secondPipeValues = "") => $$"""
        {
          "SharedParameters": [ { "Guid": "{{ElementValuesGuid}}", "Name": "PCF_ElementValues", "DataType": "TEXT", "Binding": "Instance",
                                  "Categories": [ "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory", "OST_MechanicalEquipment" ] } ],
          "Families": [
            { "Name": "Elbow", "Category": "OST_PipeFitting", "Types": [ { "Name": "Standard", "Parameters": [ { "Name": "Werkstoff", "Storage": "String", "Value": "P235GH" } ],
                "Connectors": [ { "Origin": [0,0,0], "Direction": [-1,0,0], "Radius": 50 }, { "Origin": [0,0,0], "Direction": [0,1,0], "Radius": 50 } ] } ] },
            { "Name": "Trennpunkt", "Category": "OST_PipeFitting", "Types": [ { "Name": "SPLIT-POINT",
                "Connectors": [ { "Origin": [0,0,0], "Direction": [0,-1,0], "Radius": 50 }, { "Origin": [0,0,0], "Direction": [0,1,0], "Radius": 50 } ] } ] },
            { "Name": "Box", "Category": "OST_GenericModel", "Types": [ { "Name": "Box" } ] }
          ],
          "PipeTypes": [ { "Name": "Steel" } ],
          "Systems": [ { "Id": 100, "Name": "PS-100" } ],
          "Links": [ { "Id": 401, "Name": "Nachbar.rvt" } ],
          "Pipes": [
            { "Id": 201, "Type": "Steel", "System": "PS-100", "Start": [-1000,0,0], "End": [0,0,0], "Diameter": 100,
              "Parameters": [ { "Name": "PCF_ElementValues", "Guid": "{{ElementValuesGuid}}", "Storage": "String", "Value": "{{pipeValues}}" },
                              { "Name": "Werkstoff", "Storage": "String", "Value": "S235" } ] },
            { "Id": 202, "Type": "Steel", "System": "PS-100", "Start": [0,0,0], "End": [0,500,0], "Diameter": 100,
              "Parameters": [ { "Name": "PCF_ElementValues", "Guid": "{{ElementValuesGuid}}", "Storage": "String", "Value": "{{secondPipeValues}}" },
                              { "Name": "Werkstoff", "Storage": "String", "Value": "" } ] }
          ],
          "FamilyInstances": [
            { "Id": 301, "Family": "Elbow", "Type": "Standard", "System": "PS-100", "Origin": [0,0,0],
              "Parameters": [ { "Name": "Werkstoff", "Storage": "String", "Value": "Exemplar" }, { "Name": "Bezeichnung", "Storage": "String", "Value": "Bogen aus [Werkstoff]" } ] },
            { "Id": 302, "Family": "Trennpunkt", "Type": "SPLIT-POINT", "Origin": [0,500,0] },
            { "Id": 303, "Family": "Box", "Type": "Box", "Origin": [0,0,1000] }
          ]
        }
        """;

        private static UIDocument OpenWorkingView(string pipeValues = "", string secondPipeValues = "")
        {
            WorkingView.DocInfos.Clear();
            TaskDialog.Answers.Clear();
            TestHost.TakePrinted();
            var uiDoc = TestHost.Open(Model(pipeValues, secondPipeValues));
            Assert.Equal(Result.Succeeded, TestHost.Run(new GoToWorkingView(), out _));
            // Revits ViewActivated: App.OnViewActivated meldet die Ansicht an (die Events abonniert OnStartup hier nicht, WPF fehlt)
            WorkingView.IsCurrentViewWorkingView(uiDoc.ActiveView);
            return uiDoc;
        }

        private static List<View3D> WorkingViews(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate && v.Name == WorkingView.WorkingViewName).ToList();

        private static ParameterFilterElement FilterNamed(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().Single(f => f.Name == name);

        [Fact]
        public void GoToWorkingView_creates_the_view_once_with_template_filters_and_marker_and_finds_it_again()
        {
            var uiDoc = OpenWorkingView();
            Document doc = uiDoc.Document;
            View3D view = Assert.Single(WorkingViews(doc));
            Assert.Same(view, uiDoc.ActiveView);
            Assert.Equal(WorkingView.WorkingViewIdentifier, view.get_Parameter(WorkingView.WorkingViewIdentifierGuid).AsString());

            // Vorlage steuert die Filter
            var template = (View)doc.GetElement(view.ViewTemplateId);
            Assert.Equal(WorkingView.WorkingViewName + "-TEMPLATE", template.Name);
            Assert.Contains(new ElementId(BuiltInParameter.VIEW_FILTERS), template.GetTemplateParameterIds());
            var split = FilterNamed(doc, "PCF_SPLIT_POINT_FILTER");
            Assert.Equal(new[] { split.Id, FilterNamed(doc, "PCF_DEFAULT_FILTER").Id }.OrderBy(i => i.Value), view.GetFilters().OrderBy(i => i.Value));

            // nur die Rohrleitungskategorien sind sichtbar
            Assert.False(view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_PipeFitting)));
            Assert.True(view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_GenericModel)));
            Assert.True(doc.GetElement(new ElementId(401)).IsHidden(view));

            // wieder aufrufen: über DocInfos, dann ohne DocInfos über den Kennungsparameter – nie eine zweite Ansicht
            var other = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().First(v => v.Name == "{3D}");
            foreach (bool clear in new[] { false, true })
            {
                uiDoc.ActiveView = other;
                if (clear) WorkingView.DocInfos.Clear();
                WorkingView.ActivateWorkingView(uiDoc);
                Assert.Same(view, uiDoc.ActiveView);
                Assert.Single(WorkingViews(doc));
            }
            Assert.True(WorkingView.IsCurrentViewWorkingView(view));
            Assert.False(WorkingView.IsCurrentViewWorkingView(other));
        }

        [Fact]
        public void CheckAndUpdateParameters_binds_every_definition_to_its_categories_and_repairs_a_wrong_binding()
        {
            WorkingView.DocInfos.Clear();
            // PCF_ElementValues liegt im Modell falsch: als Typparameter nur an Rohren
            var doc = TestHost.Open(Model().Replace("\"Binding\": \"Instance\"", "\"Binding\": \"Type\"")
                .Replace("\"OST_PipeCurves\", \"OST_PipeFitting\", \"OST_PipeAccessory\", \"OST_MechanicalEquipment\"", "\"OST_PipeCurves\"")).Document;

            SharedParameterManager.CheckAndUpdateParameters(doc);

            Assert.NotEmpty(ConfigManager.SharedParams.Parameters);
            foreach (var def in ConfigManager.SharedParams.Parameters)
            {
                var sp = ParameterHelper.GetSharedParameterElementFromGuid(doc, def.Guid);
                Assert.NotNull(sp);
                var binding = Assert.IsAssignableFrom<ElementBinding>(doc.ParameterBindings[sp.GetDefinition()]);
                Assert.Equal(def.IsTypeParameter, binding is TypeBinding);
                Assert.Equal(def.BuiltInCategoryIds.Select(i => (long)i).OrderBy(i => i),
                    binding.Categories.Cast<Category>().Select(c => c.Id.Value).OrderBy(i => i));
            }
            // gebunden heißt: der Bogen trägt jetzt Element-Werte und Prüfergebnis
            Assert.NotNull(doc.GetElement(new ElementId(301)).get_Parameter(ElementValuesGuid));
            Assert.NotNull(doc.GetElement(new ElementId(301)).get_Parameter(CheckResultGuid));

            // Löschen ohne Parameterliste: der Fehler steht im Log
            var parameters = ConfigManager.SharedParams.Parameters;
            ConfigManager.SharedParams.Parameters = null;
            try { SharedParameterManager.DeleteSharedParameters(doc); }
            finally { ConfigManager.SharedParams.Parameters = parameters; }
            Assert.Contains("[Error] [08_SharedParameters.DeleteSharedParameters] System.NullReferenceException", LicenseTests.ReadLog());
        }

        [Fact]
        public void CheckModel_writes_okay_and_error_and_colours_the_elements_in_the_working_view()
        {
            // Rohr 202: die Beschreibung kommt aus einem leeren Parameter
            var uiDoc = OpenWorkingView("COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, Rohr DN[Diameter] [Werkstoff]", "COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, [Werkstoff]");
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;

            Assert.Equal(Result.Succeeded, TestHost.Run(new CheckModel(), out _));

            Element pipe = doc.GetElement(new ElementId(201)), elbow = doc.GetElement(new ElementId(301));
            Assert.Equal("Okay.", pipe.get_Parameter(CheckResultGuid).AsString());
            Assert.Equal("Error: " + i18n.GetString("Error_Message_ComponentType"), elbow.get_Parameter(CheckResultGuid).AsString());
            Assert.Equal(new Color(128, 255, 128), view.GetElementOverrides(pipe.Id).SurfaceForegroundPatternColor);
            Assert.Equal(new Color(255, 128, 128), view.GetElementOverrides(elbow.Id).SurfaceForegroundPatternColor);
            Assert.Equal("Error: " + i18n.GetString("Error_Message_Material_Description"), doc.GetElement(new ElementId(202)).get_Parameter(CheckResultGuid).AsString());
            Assert.Equal(new Color(255, 128, 128), view.GetElementOverrides(new ElementId(202)).SurfaceForegroundPatternColor);
            // das generische Modell ist in der Arbeitsansicht ausgeblendet und wird nicht geprüft
            Assert.False(view.GetElementOverrides(new ElementId(303)).SurfaceForegroundPatternColor.IsValid);
            Assert.Null(doc.GetElement(new ElementId(303)).get_Parameter(CheckResultGuid));
        }

        [Fact]
        public void Command2_writes_and_Command3_reads_the_values_of_one_selected_element()
        {
            var uiDoc = OpenWorkingView();
            var elbow = new ElementId(301);
            uiDoc.Selection.SetElementIds(new List<ElementId> { elbow });

            Assert.Equal(Result.Succeeded, TestHost.Run(new Command2(), out _));
            Assert.Equal(Result.Succeeded, TestHost.Run(new Command3(), out _));

            var read = ParameterHelper.ParseElementValuesToDictionary(uiDoc.Document.GetElement(elbow));
            Assert.Equal("ELBOW", read["COMPONENTTYPE"]);
            Assert.Equal("Bogen DN[Nenndurchmesser 2 0]", read["ITEM-DESCRIPTION"]);
            string shown = TestHost.TakePrinted();
            foreach (var kv in read)
                Assert.Contains($"{kv.Key} → {kv.Value}", shown);

            // die geschriebenen Werte sind die, die die Prüfung liest
            Assert.Equal(Result.Succeeded, TestHost.Run(new CheckModel(), out _));
            Assert.Equal("Okay.", uiDoc.Document.GetElement(elbow).get_Parameter(CheckResultGuid).AsString());

            uiDoc.Selection.SetElementIds(new List<ElementId> { elbow, new ElementId(201) });
            Assert.Equal(Result.Failed, TestHost.Run(new Command3(), out string message));
            Assert.Equal("Bitte nur ein Element auswählen", message);
            Assert.DoesNotContain("TaskDialog", TestHost.TakePrinted());
        }

        [Fact]
        public void Placeholders_resolve_from_type_before_instance_nested_and_stop_at_circles()
        {
            var doc = TestHost.Open(Model()).Document;
            Element pipe = doc.GetElement(new ElementId(201)), elbow = doc.GetElement(new ElementId(301));

            Assert.Equal("DN 100 S235", ParameterHelper.GetParameterValueWithResolvedPlaceholders(pipe, "DN [Diameter] [Werkstoff]"));
            Assert.Equal("Bogen aus P235GH [Fehlt]", ParameterHelper.GetParameterValueWithResolvedPlaceholders(elbow, "[Bezeichnung] [Fehlt]"));

            using (var t = new Transaction(doc, "Kreis"))
            {
                t.Start();
                elbow.GetParameters("Bezeichnung")[0].Set("x[Bezeichnung]");
                t.Commit();
            }
            Assert.Equal("x[CIRCULAR REFERENCE: Bezeichnung]", ParameterHelper.GetParameterValueWithResolvedPlaceholders(elbow, "[Bezeichnung]"));
        }

        [Fact]
        public void Value_strings_round_trip_without_separators_and_reject_duplicate_keys()
        {
            var dict = new Dictionary<string, string> { { "SKEY", "ELBW" }, { "ITEM-DESCRIPTION", "Bogen; 90°, DN100" } };
            string text = ParameterHelper.CreateStringFromDict(dict);
            Assert.Equal("SKEY, ELBW; ITEM-DESCRIPTION, Bogen 90° DN100", text);
            Assert.Equal(new Dictionary<string, string> { { "SKEY", "ELBW" }, { "ITEM-DESCRIPTION", "Bogen 90° DN100" } },
                ParameterHelper.ParseStringToDictionary(text + "; ohne Wert"));
            Assert.Null(ParameterHelper.ParseStringToDictionary("SKEY, A; SKEY, B"));
        }
    }
}
