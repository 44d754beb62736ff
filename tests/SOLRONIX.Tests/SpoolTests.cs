using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Xunit;

namespace SOLRONIX.Tests
{
    /// <summary>The spool editor's view model and Revit handler, as the SpoolEditor window drives them (the window itself needs WPF).</summary>
    public class SpoolTests
    {
        // PS-100: Rohr 201 -> SPLIT-POINT 501 -> Rohr 202; AB-2: Rohr 203 allein
        private const string WithSplitPoint = @"{
  ""Families"": [ { ""Name"": ""SPLIT-POINT"", ""Category"": ""OST_PipeFitting"", ""Types"": [ { ""Name"": ""SPLIT-POINT"",
      ""Connectors"": [ { ""Origin"": [0,0,0], ""Direction"": [-1,0,0], ""Radius"": 50 }, { ""Origin"": [0,0,0], ""Direction"": [1,0,0], ""Radius"": 50 } ] } ] } ],
  ""PipeTypes"": [ { ""Name"": ""Steel"" } ],
  ""Systems"": [ { ""Id"": 100, ""Name"": ""PS-100"" }, { ""Id"": 110, ""Name"": ""AB-2"" } ],
  ""Pipes"": [ { ""Id"": 201, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [-1000,0,0], ""End"": [0,0,0], ""Diameter"": 100 },
             { ""Id"": 202, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [0,0,0], ""End"": [1000,0,0], ""Diameter"": 100 },
             { ""Id"": 203, ""Type"": ""Steel"", ""System"": ""AB-2"", ""Start"": [0,500,0], ""End"": [1000,500,0], ""Diameter"": 50 } ],
  ""FamilyInstances"": [ { ""Id"": 501, ""Family"": ""SPLIT-POINT"", ""Type"": ""SPLIT-POINT"", ""System"": ""PS-100"", ""Origin"": [0,0,0] } ],
  ""Connections"": [ [201, 1, 501, 0], [501, 1, 202, 0] ]
}";

        // PS-100: Rohr 201 direkt mit Rohr 202 verbunden
        private const string TwoPipes = @"{
  ""PipeTypes"": [ { ""Name"": ""Steel"" } ],
  ""Systems"": [ { ""Id"": 100, ""Name"": ""PS-100"" } ],
  ""Pipes"": [ { ""Id"": 201, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [-1000,0,0], ""End"": [0,0,0], ""Diameter"": 100 },
             { ""Id"": 202, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [0,0,0], ""End"": [1000,0,0], ""Diameter"": 100 } ]
}";

        private static long[] Ids(ElementSet set) => set.Cast<Element>().Select(e => e.Id.Value).ToArray();

        /// <summary>Öffnet das Modell und baut ViewModel, Handler und ExternalEvent wie der SpoolEditor-Konstruktor.</summary>
        private static (Document doc, SpoolViewModel vm, SpoolEditorRevitHandler handler, ExternalEvent ev) Open(string model)
        {
            var uiapp = TestHost.Start();
            Selection.Picks.Clear();
            TaskDialog.Answers.Clear();
            WorkingView.DocInfos.Clear();
            var doc = TestHost.Open(model).Document;
            var handler = new SpoolEditorRevitHandler();
            var ev = ExternalEvent.Create(handler);
            return (doc, new SpoolViewModel(uiapp, handler, ev, null), handler, ev);
        }

        private static void Raise(SpoolEditorRevitHandler handler, ExternalEvent ev, SpoolEditorRevitHandler.Command command, ElementSet elements)
        {
            handler.SetCommand(command);
            handler.SetCommandElementList(elements.Cast<Element>().ToList());
            ev.Raise();
        }

        [Fact]
        public void Spools_are_the_piping_systems_split_at_split_points_into_named_subspools()
        {
            var (_, vm, handler, _) = Open(WithSplitPoint);

            Assert.Same(vm, handler.SpoolViewModel);
            Assert.Equal(new[] { "AB-2", "PS-100" }, vm.SpoolElements.Select(s => s.Name));
            var ps = vm.SpoolElements[1];
            Assert.Equal(new long[] { 201, 202, 501 }, Ids(ps.Elements));
            Assert.Equal(new long[] { 501 }, Ids(ps.SplitPoints));
            Assert.Equal(new[] { "PS-100-1: 201", "PS-100-2: 202" }, ps.SubSpools.Select(s => s.Name + ": " + string.Join(",", Ids(s.Elements))));
            Assert.Empty(vm.SpoolElements[0].SubSpools);
        }

        [Fact]
        public void WriteSpoolValues_then_LoadSpoolValues_round_trip_the_spool_values()
        {
            var (doc, vm, _, _) = Open(WithSplitPoint);
            SharedParameterManager.CheckAndUpdateParameters(doc);
            vm.ReloadVM(TestHost.Start());
            var ps = vm.SpoolElements.Single(s => s.Name == "PS-100");
            Assert.Equal("PS-100", ps.Parameters.Single(p => p.Parameter == "PIPELINE-REFERENCE").Value); // ohne Wert: Systemname
            ps.Parameters.Single(p => p.Parameter == "PIPELINE-REFERENCE").Value = "L-100";
            ps.Parameters.Single(p => p.Parameter == "PIPING-SPEC").Value = "CS150";
            ps.Parameters.Single(p => p.Parameter == "DESIGN-PRESSURE").Value = "1,5 bar"; // Dezimalkomma
            ps.Parameters.Single(p => p.Parameter == "REVISION").IsEditable = false;
            var written = ps.Parameters.Select(p => (p.Parameter, p.Value, p.IsEditable)).ToList();

            SpoolEditorUtils.WriteSpoolValues(vm.SpoolElements.ToList());

            Assert.Equal(written, SpoolEditorUtils.LoadSpoolValues(ps.PipingSystem).Select(p => (p.Parameter, p.Value, p.IsEditable)));
            Assert.Equal("AB-2", SpoolEditorUtils.LoadSpoolValues(vm.SpoolElements[0].PipingSystem).First().Value);
        }

        [Fact]
        public void Handler_places_split_point_between_picked_pipes_and_removes_it_again_reloading_the_view_model()
        {
            var (doc, vm, handler, ev) = Open(TwoPipes);
            var end201 = ((Pipe)doc.GetElement(new ElementId(201))).ConnectorManager.Lookup(1);
            var start202 = ((Pipe)doc.GetElement(new ElementId(202))).ConnectorManager.Lookup(0);

            Selection.Picks.Enqueue(new ElementId(201));
            Selection.Picks.Enqueue(new ElementId(202));
            Raise(handler, ev, SpoolEditorRevitHandler.Command.PlaceSplitpoint, vm.SpoolElements.Single().Elements);

            var spool = vm.SpoolElements.Single();
            var split = (FamilyInstance)spool.SplitPoints.Cast<Element>().Single();
            Assert.Equal("SPLIT-POINT", split.Symbol.Family.Name);
            Assert.False(end201.IsConnectedTo(start202));
            // jeder Connector des Split-Points sitzt am Rohrende und zeigt ihm entgegen
            var pairs = split.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Select(c => (c, other: c.AllRefs.Cast<Connector>().Single())).ToList();
            Assert.Equal(new[] { end201, start202 }, pairs.Select(p => p.other).OrderBy(o => o.Owner.Id.Value));
            Assert.All(pairs, p => Assert.True(p.c.Origin.IsAlmostEqualTo(p.other.Origin) && p.c.CoordinateSystem.BasisZ.IsAlmostEqualTo(-p.other.CoordinateSystem.BasisZ, 1e-9)));
            Assert.Equal(new[] { "PS-100-1: 201", "PS-100-2: 202" }, spool.SubSpools.Select(s => s.Name + ": " + string.Join(",", Ids(s.Elements))));

            Selection.Picks.Enqueue(split.Id);
            Raise(handler, ev, SpoolEditorRevitHandler.Command.RemoveSplitPoint, spool.SplitPoints);

            Assert.Null(doc.GetElement(split.Id));
            Assert.True(end201.IsConnectedTo(start202));
            Assert.NotSame(spool, vm.SpoolElements.Single());
            Assert.Empty(vm.SpoolElements.Single().SplitPoints);
            Assert.Empty(vm.SpoolElements.Single().SubSpools);
        }

        [Fact]
        public void Choosing_a_subspool_highlights_it_in_the_working_view_and_the_handler_selects_it_and_resets_the_highlight()
        {
            var (doc, vm, handler, ev) = Open(WithSplitPoint);
            WorkingView.DocInfos[WorkingView.GetDocKey(doc)] = new DocumentInformation(doc); // wie App beim Aktivieren der Ansicht
            var sub = vm.SpoolElements.Single(s => s.Name == "PS-100").SubSpools[0];
            var view = doc.ActiveView;
            int Transparency(long id) => view.GetElementOverrides(new ElementId(id)).Transparency;

            Raise(handler, ev, SpoolEditorRevitHandler.Command.AddToSelection, sub.Elements);
            Assert.Equal(new[] { new ElementId(201) }, TestHost.Start().ActiveUIDocument.Selection.GetElementIds());

            vm.SelectedSpoolElement = sub; // Klick im Baum
            Assert.Equal(new[] { 0, 85, 85, 85 }, new long[] { 201, 202, 203, 501 }.Select(Transparency));

            // CloseWindow: leere Auswahl hebt wieder alles hervor
            Raise(handler, ev, SpoolEditorRevitHandler.Command.SetSelection, new ElementSet());
            Assert.Equal(new[] { 0, 0, 0, 0 }, new long[] { 201, 202, 203, 501 }.Select(Transparency));
        }
    }
}
