using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.RegularExpressions;
using Xunit;

namespace SOLRONIX.Tests
{
    /// <summary>PCF_Builder.BuildPCF on small stand-in models (pipes, elbow, flange of one piping system).</summary>
    public class PcfTests
    {
        private const string ValuesGuid = "69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6";
        private static readonly Guid ErrorMessageGuid = new Guid("693b12cd-8ebe-2dc3-a269-3a7046ce6ea1");

        private static string Values(string v) => $@"{{ ""Name"": ""PCF_ElementValues"", ""Guid"": ""{ValuesGuid}"", ""Storage"": ""String"", ""Value"": ""{v}"" }}";

        // Rohr 201 -> Bogen 301 (Mittelpunkt 0,0,0) -> Rohr 202 nach +Y; Rohr 202 trägt eine Schnittlänge im Kommentar
        private static readonly string PipesAndElbow = @"{
  ""Families"": [ { ""Name"": ""Elbow"", ""Category"": ""OST_PipeFitting"", ""Types"": [ { ""Name"": ""Standard"",
      ""Connectors"": [ { ""Origin"": [-100,0,0], ""Direction"": [-1,0,0], ""Radius"": 50 }, { ""Origin"": [0,100,0], ""Direction"": [0,1,0], ""Radius"": 50 } ] } ] } ],
  ""PipeTypes"": [ { ""Name"": ""Steel"" } ],
  ""Systems"": [ { ""Id"": 100, ""Name"": ""PS-100"", ""Parameters"": [ { ""Name"": ""PCF_SpoolValues"", ""Guid"": ""694c31e6-ada4-e59f-1ce8-300868ed53b2"", ""Storage"": ""String"", ""Value"": ""PIPELINE-REFERENCE, L-100, 1; PIPING-SPEC, CS150, 1"" } ] } ],
  ""Pipes"": [ { ""Id"": 201, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [-1000,0,0], ""End"": [-100,0,0], ""Diameter"": 100, ""Parameters"": [ " + Values("COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, Rohr DN100") + @" ] },
             { ""Id"": 202, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [0,100,0], ""End"": [0,1000,0], ""Diameter"": 100, ""Parameters"": [ " + Values("COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, Rohr DN100") + @",
                 { ""Name"": ""Comments"", ""BuiltIn"": ""ALL_MODEL_INSTANCE_COMMENTS"", ""Storage"": ""String"", ""Value"": ""900"" } ] } ],
  ""FamilyInstances"": [ { ""Id"": 301, ""Family"": ""Elbow"", ""Type"": ""Standard"", ""System"": ""PS-100"", ""Origin"": [0,0,0], ""Parameters"": [ " + Values("COMPONENTTYPE, ELBOW; SKEY, ELBW; ITEM-DESCRIPTION, Bogen 90 DN100; ANGLE, 90") + @" ] } ]
}";

        private static (Document doc, string pcf) Build(string model, params long[] ids)
        {
            TestHost.Start();
            TestHost.TakePrinted();
            WorkingView.DocInfos.Clear();
            var doc = TestHost.Open(model).Document;
            SharedParameterManager.CheckAndUpdateParameters(doc);
            string path = Path.Combine(TestHost.DataRoot, Guid.NewGuid().ToString("N") + ".pcf");
            PCF_Builder.BuildPCF(ids.Select(id => doc.GetElement(new ElementId(id))).ToList(), path);
            return (doc, File.ReadAllText(path).Replace("\r\n", "\n"));
        }

        [Fact]
        public void BuildPCF_writes_two_pipes_and_elbow_with_cut_length_in_its_pipe_block()
        {
            var (doc, pcf) = Build(PipesAndElbow, 201, 301, 202);

            // END-POINT-Zeilen enden mit einem Leerzeichen (leerer Endtyp); Schweißnähte nur am Bogen (SKEY ..BW -> WeldSkey WW)
            const string expected = @"ISOGEN-FILES         ISOGEN.FLS
UNITS-BORE           MM
UNITS-CO-ORDS        MM
UNITS-WEIGHT         KGS
UNITS-BOLT-DIA       MM
UNITS-BOLT-LENGTH    MM
PIPELINE-REFERENCE   L-100
    PIPING-SPEC  CS150
END-POSITION-OPEN
    CO-ORDS -1000.0000 0.0000 0.0000
END-POSITION-OPEN
    CO-ORDS 0.0000 1000.0000 0.0000
PIPE
    END-POINT -1000.0000 0.0000 0.0000 100.0000 
    END-POINT -100.0000 0.0000 0.0000 100.0000 
    ITEM-CODE 1
    DESCRIPTION Rohr DN100
    COMPONENT-ATTRIBUTE99 (Revit Pipe Type)  Steel
    UNIQUE-COMPONENT-IDENTIFIER 201
ELBOW
    END-POINT -100.0000 0.0000 0.0000 100.0000 
    END-POINT 0.0000 100.0000 0.0000 100.0000 
    CENTRE-POINT 0.0000 0.0000 0.0000
    SKEY ELBW
    ANGLE 90
    ITEM-CODE 2
    DESCRIPTION Bogen 90 DN100
    COMPONENT-ATTRIBUTE97 (Revit Family Name)  Elbow
    COMPONENT-ATTRIBUTE98 (Revit Family Type)  Standard
    UNIQUE-COMPONENT-IDENTIFIER 301
WELD
    END-POINT -100.0000 0.0000 0.0000 100.0000 
    END-POINT -100.0000 0.0000 0.0000 100.0000 
    FABRICATION-ITEM
    SKEY WW
WELD
    END-POINT 0.0000 100.0000 0.0000 100.0000 
    END-POINT 0.0000 100.0000 0.0000 100.0000 
    FABRICATION-ITEM
    SKEY WW
PIPE
    END-POINT 0.0000 100.0000 0.0000 100.0000 
    END-POINT 0.0000 1000.0000 0.0000 100.0000 
    COMPONENT-ATTRIBUTE80   BOMCOLUMN_CutLength_900
    ITEM-CODE 1
    DESCRIPTION Rohr DN100
    COMPONENT-ATTRIBUTE99 (Revit Pipe Type)  Steel
    UNIQUE-COMPONENT-IDENTIFIER 202
MESSAGE
    CO-ORDS 0.0000 550.0000 0.0000
    TEXT   900
MATERIALS
ITEM-CODE 1
    DESCRIPTION Rohr DN100
ITEM-CODE 2
    DESCRIPTION Bogen 90 DN100
";
            Assert.Equal(expected.Replace("\r\n", "\n"), pcf);

            // die Datei lässt sich nicht schreiben (der Pfad ist ein Ordner): kein Okay
            Assert.Equal(PCF_Builder.ParsingErrorType.Error, PCF_Builder.BuildPCF(new List<Element> { doc.GetElement(new ElementId(201)) }, TestHost.DataRoot));
        }

        [Fact]
        public void BuildPCF_marks_element_without_componenttype_as_error_selects_it_and_leaves_it_out()
        {
            var model = PipesAndElbow.Replace("COMPONENTTYPE, ELBOW; ", "");
            var (doc, pcf) = Build(model, 201, 301, 202);

            Assert.Equal("Error: " + i18n.GetString("Error_Message_ComponentType"), doc.GetElement(new ElementId(301)).get_Parameter(ErrorMessageGuid).AsString());
            Assert.Equal("Okay.", doc.GetElement(new ElementId(201)).get_Parameter(ErrorMessageGuid).AsString());
            string shown = TestHost.TakePrinted();
            Assert.Contains("Error building components.", shown);
            Assert.Contains("Failed elements:\n\n301", shown);
            Assert.Equal(new[] { new ElementId(301) }, TestHost.Start().ActiveUIDocument.Selection.GetElementIds());
            Assert.DoesNotContain("ELBOW", pcf);
            Assert.DoesNotContain("UNIQUE-COMPONENT-IDENTIFIER 301", pcf);

            // ein Bogen ohne Connectoren fällt nicht still heraus, er bekommt seinen Fehler
            (doc, pcf) = Build(Regex.Replace(PipesAndElbow, @"""Connectors"": \[.*?\} \]", @"""Connectors"": []", RegexOptions.Singleline), 201, 301, 202);
            Assert.Equal("Error: " + i18n.GetString("Error_Message_Connectoren"), doc.GetElement(new ElementId(301)).get_Parameter(ErrorMessageGuid).AsString());
            Assert.DoesNotContain("UNIQUE-COMPONENT-IDENTIFIER 301", pcf);
        }

        [Fact]
        public void BuildPCF_adds_bolt_and_gasket_of_a_flanged_connection_at_the_open_flange_face()
        {
            // Rohr 201 endet bei 0,0,0 am Vorschweißflansch 401, dessen Dichtfläche bei 100,0,0 offen ist
            string model = @"{
  ""Families"": [ { ""Name"": ""Flange"", ""Category"": ""OST_PipeFitting"", ""Types"": [ { ""Name"": ""WN DN100"",
      ""Connectors"": [ { ""Origin"": [0,0,0], ""Direction"": [-1,0,0], ""Radius"": 50 }, { ""Origin"": [100,0,0], ""Direction"": [1,0,0], ""Radius"": 50 } ] } ] } ],
  ""PipeTypes"": [ { ""Name"": ""Steel"" } ],
  ""Systems"": [ { ""Id"": 100, ""Name"": ""PS-100"" } ],
  ""Pipes"": [ { ""Id"": 201, ""Type"": ""Steel"", ""System"": ""PS-100"", ""Start"": [-1000,0,0], ""End"": [0,0,0], ""Diameter"": 100, ""Parameters"": [ " + Values("COMPONENTTYPE, PIPE; ITEM-DESCRIPTION, Rohr DN100") + @" ] } ],
  ""FamilyInstances"": [ { ""Id"": 401, ""Family"": ""Flange"", ""Type"": ""WN DN100"", ""System"": ""PS-100"", ""Origin"": [0,0,0], ""Parameters"": [ "
                + Values("COMPONENTTYPE, FLANGE; SKEY, FLWN; ITEM-DESCRIPTION, Flansch DN100; VERBINDUNGSELEMENT, Flanged^BOLT|BOLT-DIA°16°BOLT|ITEM-DESCRIPTION°Schraube M16°GASKET|ITEM-DESCRIPTION°Dichtung DN100°") + @" ] } ]
}";
            var (_, pcf) = Build(model, 201, 401);

            // Flansch: Dichtfläche mit Endtyp FL, Schweißnaht nur zur Rohrseite
            Assert.Contains(@"FLANGE
    END-POINT 100.0000 0.0000 0.0000 100.0000 FL
    END-POINT 0.0000 0.0000 0.0000 100.0000 
    SKEY FLWN
    ITEM-CODE 2
    DESCRIPTION Flansch DN100
    COMPONENT-ATTRIBUTE97 (Revit Family Name)  Flange
    COMPONENT-ATTRIBUTE98 (Revit Family Type)  WN DN100
    UNIQUE-COMPONENT-IDENTIFIER 401
WELD
    END-POINT 0.0000 0.0000 0.0000 100.0000 
    END-POINT 0.0000 0.0000 0.0000 100.0000 
    FABRICATION-ITEM
    SKEY WW
BOLT
    CO-ORDS 100.0000 0.0000 0.0000
    BOLT-DIA 16
    ITEM-CODE 3
    DESCRIPTION Schraube M16
GASKET
    END-POINT 100.0000 0.0000 0.0000 100.0000 
    END-POINT 100.0000 0.0000 0.0000 100.0000 
    ITEM-CODE 4
    DESCRIPTION Dichtung DN100
MATERIALS
ITEM-CODE 1
    DESCRIPTION Rohr DN100
ITEM-CODE 2
    DESCRIPTION Flansch DN100
ITEM-CODE 3
    DESCRIPTION Schraube M16
ITEM-CODE 4
    DESCRIPTION Dichtung DN100
".Replace("\r\n", "\n"), pcf);
            Assert.Single(pcf.Split('\n'), l => l == "WELD");
        }
    }
}
