// Stand-in for Revit (RevitAPI): shared parameter files, definitions and the document's parameter bindings.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal DefinitionFile() { }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        /// <summary>Liest eine Shared-Parameter-Textdatei (GROUP- und PARAM-Zeilen, tabulatorgetrennt).</summary>
        internal static DefinitionFile Read(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return null;
            var file = new DefinitionFile();
            var groupNames = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(filename))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                    groupNames[f[1]] = f[2];
                else if (f[0] == "PARAM" && f.Length >= 6 && groupNames.TryGetValue(f[5], out var groupName))
                {
                    var group = file.Groups.get_Item(groupName) ?? file.Groups.Add(groupName);
                    var def = new ExternalDefinition(f[2], Guid.Parse(f[1]), DataTypeFromFile(f[3]));
                    group.Definitions.Add(def);
                }
            }
            return file;
        }

        internal static ForgeTypeId DataTypeFromFile(string dataType)
        {
            switch ((dataType ?? "").ToUpperInvariant())
            {
                case "YESNO": return SpecTypeId.Boolean.YesNo;
                case "LENGTH": return SpecTypeId.Length;
                default: return SpecTypeId.String.Text;
            }
        }

        internal static StorageType StorageTypeOf(ForgeTypeId dataType) =>
            dataType == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : dataType == SpecTypeId.Length ? StorageType.Double
            : StorageType.String;
    }

    public class DefinitionGroups
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);
        internal DefinitionGroup Add(string name) { var g = new DefinitionGroup(name); _groups.Add(g); return g; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();
        internal void Add(Definition d) => _items.Add(d);
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Bindungen der Shared Parameter an Kategorien; gebundene Elemente tragen danach den Parameter.</summary>
    public class BindingMap
    {
        private readonly Document _document;
        private readonly Dictionary<Guid, (ExternalDefinition Definition, ElementBinding Binding)> _items = new();

        internal BindingMap(Document document) { _document = document; }

        private static Guid? GuidOf(Definition definition) => (definition as ExternalDefinition)?.GUID;

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _document.EnsureModifiable();
            if (!(key is ExternalDefinition def) || !(item is ElementBinding binding) || _items.ContainsKey(def.GUID))
                return false;
            var element = SharedParameterElement.Lookup(_document, def.GUID) ?? new SharedParameterElement(_document, def);
            element.Definition.GroupTypeId = groupTypeId ?? new ForgeTypeId();
            _items[def.GUID] = (element.Definition, binding);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _document.EnsureModifiable();
            var guid = GuidOf(key);
            if (guid == null || !(item is ElementBinding binding))
                return false;
            if (!_items.TryGetValue(guid.Value, out var entry))
                return Insert(key, item, groupTypeId);
            if (groupTypeId != null) entry.Definition.GroupTypeId = groupTypeId;
            _items[guid.Value] = (entry.Definition, binding);
            return true;
        }

        public Binding this[Definition key] => GuidOf(key) is Guid g && _items.TryGetValue(g, out var e) ? e.Binding : null;

        internal IEnumerable<(ExternalDefinition Definition, ElementBinding Binding)> Entries => _items.Values;

        /// <summary>Gibt dem Element die Parameter, deren Bindung seine Kategorie enthält.</summary>
        internal void AttachTo(Element element)
        {
            if (element.Category == null) return;
            foreach (var (def, binding) in _items.Values)
            {
                bool kindMatches = binding is TypeBinding ? element is ElementType : element is not ElementType;
                if (!kindMatches || !binding.Categories.Contains(element.Category)) continue;
                if (element.OwnParameters.Any(p => p.IsShared && p.GUID == def.GUID)) continue;
                element.AddParameter(def, DefinitionFile.StorageTypeOf(def.GetDataType()), def.GUID);
            }
        }
    }
}
