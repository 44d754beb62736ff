// Stand-in for Revit (RevitAPI): a small JSON model format that replaces .rvt for Application.OpenDocumentFile and Document.SaveAs.
// Lengths and coordinates are millimetres in the file and feet (Revit's internal unit) in memory.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        private const double Mm = 304.8;

        public static Document Load(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            var doc = new Document(app, path);
            var byFileId = new Dictionary<long, Element>();
            var t = new Transaction(doc, "Load");
            t.Start();

            void Keep(JsonNode n, Element e)
            {
                if (n?["Id"] is JsonNode id) { doc.Reassign(e, id.GetValue<long>()); }
                byFileId[e.Id.Value] = e;
                ReadParameters(e, n?["Parameters"] as JsonArray);
            }

            foreach (var sp in Arr(root, "SharedParameters"))
            {
                var def = new ExternalDefinition(Str(sp, "Name"), Guid.Parse(Str(sp, "Guid")), DefinitionFile.DataTypeFromFile(Str(sp, "DataType")));
                var cats = new CategorySet();
                foreach (var c in Arr(sp, "Categories")) cats.Insert(doc.Settings.Categories.get_Item(Enum.Parse<BuiltInCategory>(c.GetValue<string>())));
                ElementBinding binding = Str(sp, "Binding") == "Type" ? new TypeBinding(cats) : new InstanceBinding(cats);
                doc.ParameterBindings.Insert(def, binding, new ForgeTypeId(Str(sp, "Group")));
            }

            foreach (var f in Arr(root, "Families"))
            {
                var family = new Family(doc, Str(f, "Name"), doc.Settings.Categories.get_Item(Enum.Parse<BuiltInCategory>(Str(f, "Category") ?? "OST_PipeFitting")));
                foreach (var ty in Arr(f, "Types"))
                {
                    var symbol = new FamilySymbol(doc, family, Str(ty, "Name"));
                    foreach (var c in Arr(ty, "Connectors"))
                        symbol.ConnectorDefinitions.Add(new ConnectorDefinition(Xyz(c["Origin"]) / Mm, Xyz(c["Direction"]), (c["Radius"]?.GetValue<double>() ?? 0) / Mm));
                    if (ty["Active"]?.GetValue<bool>() ?? true) symbol.Activate();
                    Keep(ty, symbol);
                }
            }

            foreach (var pt in Arr(root, "PipeTypes"))
                Keep(pt, new PipeType(doc, Str(pt, "Name")));

            foreach (var s in Arr(root, "Systems"))
                Keep(s, new PipingSystem(doc, Str(s, "Name")));

            foreach (var l in Arr(root, "Links"))
                Keep(l, new RevitLinkInstance(doc, new RevitLinkType(doc, Str(l, "Name"))));

            ElementId SystemId(JsonNode n) => Str(n, "System") is string name
                ? new FilteredElementCollector(doc).OfClass(typeof(MEPSystem)).FirstOrDefault(s => s.Name == name)?.Id ?? ElementId.InvalidElementId
                : ElementId.InvalidElementId;

            foreach (var p in Arr(root, "Pipes"))
            {
                var pipe = new Pipe(doc, Xyz(p["Start"]) / Mm, Xyz(p["End"]) / Mm, p["Diameter"]!.GetValue<double>() / Mm);
                pipe.TypeId = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstOrDefault(x => x.Name == Str(p, "Type"))?.Id ?? ElementId.InvalidElementId;
                pipe.SystemMembership = SystemId(p);
                Keep(p, pipe);
            }

            foreach (var fi in Arr(root, "FamilyInstances"))
            {
                var symbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .First(s => s.Family.Name == Str(fi, "Family") && s.Name == Str(fi, "Type"));
                var tr = Transform.CreateTranslation(Xyz(fi["Origin"]) / Mm);
                if (fi["BasisX"] != null) { tr.BasisX = Xyz(fi["BasisX"]); tr.BasisY = Xyz(fi["BasisY"]); tr.BasisZ = Xyz(fi["BasisZ"]); }
                var instance = new FamilyInstance(doc, symbol, tr);
                instance.SystemMembership = SystemId(fi);
                Keep(fi, instance);
            }

            var views = Arr(root, "Views").ToList();
            foreach (var v in views.OrderByDescending(v => v["IsTemplate"]?.GetValue<bool>() ?? false))
                ReadView(doc, v, Keep);

            if (root["Connections"] is JsonArray connections)
            {
                foreach (var c in connections)
                    Connector(byFileId, c![0]!.GetValue<long>(), c[1]!.GetValue<int>()).ConnectTo(Connector(byFileId, c[2]!.GetValue<long>(), c[3]!.GetValue<int>()));
            }
            else
                ConnectCoincident(doc);

            if (Str(root, "ActiveView") is string active && new FilteredElementCollector(doc).OfClass(typeof(View)).FirstOrDefault(v => v.Name == active) is View av)
                doc.ActiveView = av;
            t.Commit();
            return doc;
        }

        private static Connector Connector(Dictionary<long, Element> elements, long id, int index) =>
            elements[id].GetConnectorManager().Lookup(index);

        /// <summary>Offene End-Connectoren an gleicher Stelle mit entgegengesetzter Richtung werden verbunden.</summary>
        private static void ConnectCoincident(Document doc)
        {
            var open = doc.AllElements.Select(e => e.GetConnectorManager()).Where(m => m != null)
                .SelectMany(m => m.ConnectorList).ToList();
            foreach (var a in open)
            {
                if (a.IsConnected) continue;
                var b = open.FirstOrDefault(o => o.Owner != a.Owner && !o.IsConnected && o.Origin.IsAlmostEqualTo(a.Origin, 1e-4)
                    && o.CoordinateSystem.BasisZ.DotProduct(a.CoordinateSystem.BasisZ) < -0.99);
                b?.ConnectTo(a);
            }
        }

        private static void ReadView(Document doc, JsonNode v, Action<JsonNode, Element> keep)
        {
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).First();
            View view = Str(v, "Name") == "{3D}" ? doc.ActiveView : View3D.CreateIsometricInternal(doc, vft.Id, Str(v, "Name"));
            view.SetNameInternal(Str(v, "Name"));
            view.IsTemplate = v["IsTemplate"]?.GetValue<bool>() ?? false;
            keep(v, view);
            if (Str(v, "DetailLevel") is string dl) view.DetailLevel = Enum.Parse<ViewDetailLevel>(dl);
            if (Str(v, "DisplayStyle") is string ds) view.DisplayStyle = Enum.Parse<DisplayStyle>(ds);
            if (Str(v, "Template") is string tn)
                view.ViewTemplateId = new FilteredElementCollector(doc).OfClass(typeof(View)).First(x => ((View)x).IsTemplate && x.Name == tn).Id;
            foreach (var c in Arr(v, "HiddenCategories")) view.HiddenCategories.Add(new ElementId(Enum.Parse<BuiltInCategory>(c.GetValue<string>())));
            foreach (var e in Arr(v, "HiddenElements")) view.HiddenElements.Add(new ElementId(e.GetValue<long>()));
            foreach (var f in Arr(v, "Filters"))
            {
                var filter = (ParameterFilterElement)new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).FirstOrDefault(x => x.Name == Str(f, "Name"))
                    ?? ParameterFilterElement.Create(doc, Str(f, "Name"), Arr(f, "Categories").Select(c => new ElementId(Enum.Parse<BuiltInCategory>(c.GetValue<string>()))).ToList());
                var rules = Arr(f, "Rules").Select(r => (FilterRule)new ValueFilterRule(new ElementId(r["Parameter"]!.GetValue<long>()), Str(r, "Kind"),
                    r["Value"] is JsonValue jv ? (jv.TryGetValue<string>(out var s) ? s : jv.GetValue<int>()) : null)).ToList();
                if (rules.Any()) filter.SetElementFilter(new ElementParameterFilter(rules));
                view.Filters[filter.Id] = new ViewFilterSettings { Overrides = ReadOgs(f["Overrides"]), Enabled = f["Enabled"]?.GetValue<bool>() ?? true, Visible = f["Visible"]?.GetValue<bool>() ?? true };
            }
            foreach (var o in Arr(v, "ElementOverrides"))
                view.ElementOverrides[new ElementId(o["Element"]!.GetValue<long>())] = ReadOgs(o);
            view.NonControlledTemplateParameterIds = Arr(v, "NonControlledTemplateParameters").Select(x => new ElementId(x.GetValue<long>())).ToList();
        }

        public static void Save(Document doc, string path)
        {
            var root = new JsonObject { ["Title"] = doc.Title, ["ActiveView"] = doc.ActiveView?.Name };
            JsonArray Params(Element e) => new JsonArray(e.OwnParameters.Where(p => p.HasValue).Select(WriteParameter).ToArray());
            JsonObject Base(Element e) => new JsonObject { ["Id"] = e.Id.Value, ["Parameters"] = Params(e) };
            string SystemName(Element e) => doc.GetElement(e.SystemId())?.Name;

            root["SharedParameters"] = new JsonArray(doc.ParameterBindings.Entries.Select(x => (JsonNode)new JsonObject
            {
                ["Guid"] = x.Definition.GUID.ToString(),
                ["Name"] = x.Definition.Name,
                ["DataType"] = x.Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? "YESNO" : x.Definition.GetDataType() == SpecTypeId.Length ? "LENGTH" : "TEXT",
                ["Binding"] = x.Binding is TypeBinding ? "Type" : "Instance",
                ["Group"] = x.Definition.GetGroupTypeId().TypeId,
                ["Categories"] = new JsonArray(x.Binding.Categories.Cast<Category>().Select(c => (JsonNode)c.BuiltInCategory.ToString()).ToArray()),
            }).ToArray());

            root["Families"] = new JsonArray(Of<Family>(doc).Select(f => (JsonNode)new JsonObject
            {
                ["Name"] = f.Name,
                ["Category"] = f.FamilyCategory.BuiltInCategory.ToString(),
                ["Types"] = new JsonArray(f.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).Select(s =>
                {
                    var o = Base(s);
                    o["Name"] = s.Name;
                    o["Active"] = s.IsActive;
                    o["Connectors"] = new JsonArray(s.ConnectorDefinitions.Select(c => (JsonNode)new JsonObject
                    { ["Origin"] = Arr(c.Origin * Mm), ["Direction"] = Arr(c.Direction), ["Radius"] = c.Radius * Mm }).ToArray());
                    return (JsonNode)o;
                }).ToArray()),
            }).ToArray());

            root["PipeTypes"] = new JsonArray(Of<PipeType>(doc).Select(p => { var o = Base(p); o["Name"] = p.Name; return (JsonNode)o; }).ToArray());
            root["Systems"] = new JsonArray(Of<PipingSystem>(doc).Select(s => { var o = Base(s); o["Name"] = s.Name; return (JsonNode)o; }).ToArray());
            root["Links"] = new JsonArray(Of<RevitLinkInstance>(doc).Select(l => { var o = Base(l); o["Name"] = doc.GetElement(l.GetTypeId()).Name; return (JsonNode)o; }).ToArray());
            root["Pipes"] = new JsonArray(Of<Pipe>(doc).Select(p =>
            {
                var o = Base(p);
                var c = ((LocationCurve)p.Location).Curve;
                o["Type"] = doc.GetElement(p.GetTypeId())?.Name;
                o["System"] = SystemName(p);
                o["Start"] = Arr(c.GetEndPoint(0) * Mm);
                o["End"] = Arr(c.GetEndPoint(1) * Mm);
                o["Diameter"] = p.Diameter * Mm;
                o["Parameters"] = new JsonArray(p.OwnParameters.Where(x => x.HasValue && !(x.Definition is InternalDefinition d && d.BuiltInParameter == BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)).Select(WriteParameter).ToArray());
                return (JsonNode)o;
            }).ToArray());
            root["FamilyInstances"] = new JsonArray(Of<FamilyInstance>(doc).Select(fi =>
            {
                var o = Base(fi);
                o["Family"] = fi.Symbol.Family.Name;
                o["Type"] = fi.Symbol.Name;
                o["System"] = SystemName(fi);
                o["Origin"] = Arr(fi.Transform.Origin * Mm);
                o["BasisX"] = Arr(fi.Transform.BasisX);
                o["BasisY"] = Arr(fi.Transform.BasisY);
                o["BasisZ"] = Arr(fi.Transform.BasisZ);
                return (JsonNode)o;
            }).ToArray());
            root["Views"] = new JsonArray(Of<View>(doc).Select(v =>
            {
                var o = Base(v);
                o["Name"] = v.Name;
                o["IsTemplate"] = v.IsTemplate;
                o["Template"] = v.ViewTemplateId != ElementId.InvalidElementId ? doc.GetElement(v.ViewTemplateId)?.Name : null;
                o["DetailLevel"] = v.DetailLevel.ToString();
                o["DisplayStyle"] = v.DisplayStyle.ToString();
                o["HiddenCategories"] = new JsonArray(v.HiddenCategories.Select(c => (JsonNode)((BuiltInCategory)c.Value).ToString()).ToArray());
                o["HiddenElements"] = new JsonArray(v.HiddenElements.Select(e => (JsonNode)e.Value).ToArray());
                o["NonControlledTemplateParameters"] = new JsonArray(v.NonControlledTemplateParameterIds.Select(e => (JsonNode)e.Value).ToArray());
                o["Filters"] = new JsonArray(v.Filters.Select(kv =>
                {
                    var f = (ParameterFilterElement)doc.GetElement(kv.Key);
                    var fo = WriteOgs(kv.Value.Overrides);
                    return (JsonNode)new JsonObject
                    {
                        ["Name"] = f.Name,
                        ["Enabled"] = kv.Value.Enabled,
                        ["Visible"] = kv.Value.Visible,
                        ["Categories"] = new JsonArray(f.GetCategories().Select(c => (JsonNode)((BuiltInCategory)c.Value).ToString()).ToArray()),
                        ["Rules"] = new JsonArray(((f.GetElementFilter() as ElementParameterFilter)?.GetRules() ?? new List<FilterRule>()).OfType<ValueFilterRule>()
                            .Select(r => (JsonNode)new JsonObject { ["Parameter"] = r.ParameterId.Value, ["Kind"] = r.Kind, ["Value"] = r.Value is string s ? s : r.Value is int i ? i : null }).ToArray()),
                        ["Overrides"] = fo,
                    };
                }).ToArray());
                o["ElementOverrides"] = new JsonArray(v.ElementOverrides.Select(kv => { var x = WriteOgs(kv.Value); x["Element"] = kv.Key.Value; return (JsonNode)x; }).ToArray());
                return (JsonNode)o;
            }).ToArray());

            var pairs = new JsonArray();
            foreach (var m in doc.AllElements.Select(e => e.GetConnectorManager()).Where(m => m != null))
                foreach (var c in m.ConnectorList)
                    foreach (Connector other in c.AllRefs)
                        if (c.Owner.Id.Value < other.Owner.Id.Value)
                            pairs.Add(new JsonArray(c.Owner.Id.Value, c.Id, other.Owner.Id.Value, other.Id));
            root["Connections"] = pairs;

            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        private static IEnumerable<T> Of<T>(Document doc) where T : Element => doc.AllElements.OfType<T>().OrderBy(e => e.Id.Value);

        private static JsonNode WriteParameter(Parameter p)
        {
            var o = new JsonObject { ["Name"] = p.Definition.Name, ["Storage"] = p.StorageType.ToString() };
            if (p.IsShared) o["Guid"] = p.GUID.ToString();
            if (p.Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID) o["BuiltIn"] = d.BuiltInParameter.ToString();
            if (p.IsLength) o["Length"] = true;
            o["Value"] = p.RawValue switch
            {
                string s => s, int i => i, double x => x, ElementId id => id.Value, _ => null,
            };
            return o;
        }

        private static void ReadParameters(Element e, JsonArray parameters)
        {
            foreach (var n in parameters ?? new JsonArray())
            {
                var storage = Enum.Parse<StorageType>(Str(n, "Storage") ?? "String");
                var guid = Str(n, "Guid") is string g ? Guid.Parse(g) : (Guid?)null;
                var bip = Str(n, "BuiltIn") is string b ? Enum.Parse<BuiltInParameter>(b) : BuiltInParameter.INVALID;
                var p = e.OwnParameters.FirstOrDefault(x => guid.HasValue ? x.IsShared && x.GUID == guid : bip != BuiltInParameter.INVALID
                    ? x.Definition is InternalDefinition d && d.BuiltInParameter == bip : x.Definition.Name == Str(n, "Name"));
                if (p == null)
                {
                    Definition def = guid.HasValue
                        ? (Definition)e.Document.ParameterBindings.Entries.Select(x => x.Definition).FirstOrDefault(x => x.GUID == guid) ?? new ExternalDefinition(Str(n, "Name"), guid.Value, SpecTypeId.String.Text)
                        : new InternalDefinition(Str(n, "Name"), bip);
                    p = e.AddParameter(def, storage, guid);
                }
                p.IsLength = n["Length"]?.GetValue<bool>() ?? false;
                var v = n["Value"];
                p.RawValue = v == null ? null : storage switch
                {
                    StorageType.Integer => v.GetValue<int>(),
                    StorageType.Double => v.GetValue<double>(),
                    StorageType.ElementId => new ElementId(v.GetValue<long>()),
                    _ => v.GetValue<string>(),
                };
            }
        }

        private static JsonObject WriteOgs(OverrideGraphicSettings o) => new JsonObject
        {
            ["ProjectionLineColor"] = o.ProjectionLineColor.IsValid ? o.ProjectionLineColor.ToString() : null,
            ["SurfaceForegroundPatternColor"] = o.SurfaceForegroundPatternColor.IsValid ? o.SurfaceForegroundPatternColor.ToString() : null,
            ["SurfaceForegroundPatternId"] = o.SurfaceForegroundPatternId.Value,
            ["Transparency"] = o.Transparency,
            ["ProjectionLineWeight"] = o.ProjectionLineWeight,
        };

        private static OverrideGraphicSettings ReadOgs(JsonNode n)
        {
            var o = new OverrideGraphicSettings();
            if (n == null) return o;
            Color C(string s) { var p = s.Split(',').Select(byte.Parse).ToArray(); return new Color(p[0], p[1], p[2]); }
            if (Str(n, "ProjectionLineColor") is string lc) o.SetProjectionLineColor(C(lc));
            if (Str(n, "SurfaceForegroundPatternColor") is string fc) o.SetSurfaceForegroundPatternColor(C(fc));
            if (n["SurfaceForegroundPatternId"] is JsonNode pid) o.SetSurfaceForegroundPatternId(new ElementId(pid.GetValue<long>()));
            if (n["Transparency"] is JsonNode tr) o.SetSurfaceTransparency(tr.GetValue<int>());
            if (n["ProjectionLineWeight"] is JsonNode w) o.SetProjectionLineWeight(w.GetValue<int>());
            return o;
        }

        private static IEnumerable<JsonNode> Arr(JsonNode n, string name) => (n?[name] as JsonArray)?.Where(x => x != null).Select(x => x!) ?? Enumerable.Empty<JsonNode>();
        private static string Str(JsonNode n, string name) => n?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        private static XYZ Xyz(JsonNode n) => new XYZ(n![0]!.GetValue<double>(), n[1]!.GetValue<double>(), n[2]!.GetValue<double>());
        private static JsonArray Arr(XYZ p) => new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6));
    }
}
