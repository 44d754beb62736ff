// Stand-in for Revit (RevitAPI): shared parameter files, definitions and the document's parameter bindings.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal DefinitionFile(string filename) { Filename = filename; }
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        /// <summary>Liest eine Shared-Parameter-Textdatei (GROUP- und PARAM-Zeilen, tabulatorgetrennt).</summary>
        internal static DefinitionFile Read(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return null;
            var file = new DefinitionFile(filename);
            var groupNames = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(filename))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                    groupNames[f[1]] = f[2];
                else if (f[0] == "PARAM" && f.Length >= 6 && groupNames.TryGetValue(f[5], out var groupName))
                {
                    var group = file.Groups.get_Item(groupName) ?? file.Groups.Add(groupName);
                    var def = new ExternalDefinition(f[2], Guid.Parse(f[1]), DataTypeFromFile(f[3]))
                    {
                        Visible = f.Length <= 6 || f[6] != "0",
                        Description = f.Length > 7 ? f[7] : "",
                        UserModifiable = f.Length <= 8 || f[8] != "0",
                    };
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
                case "INTEGER": return SpecTypeId.Int;
                case "NUMBER": return SpecTypeId.Number;
                case "LENGTH": return SpecTypeId.Length;
                default: return SpecTypeId.String.Text;
            }
        }

        internal static StorageType StorageTypeOf(ForgeTypeId dataType) =>
            dataType == SpecTypeId.Boolean.YesNo || dataType == SpecTypeId.Int ? StorageType.Integer
            : dataType == SpecTypeId.Number || dataType == SpecTypeId.Length ? StorageType.Double
            : StorageType.String;
    }

    public class DefinitionGroups : IEnumerable
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        public int Size => _groups.Count;
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name) => Add(name);
        internal DefinitionGroup Add(string name) { var g = new DefinitionGroup(name); _groups.Add(g); return g; }
        public IEnumerator GetEnumerator() => _groups.GetEnumerator();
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
        public int Size => _items.Count;
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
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
        public InstanceBinding() : base(null) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(null) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Bindungen der Shared Parameter an Kategorien; gebundene Elemente tragen danach den Parameter.</summary>
    public class BindingMap : IEnumerable
    {
        private readonly Document _document;
        private readonly Dictionary<Guid, (ExternalDefinition Definition, ElementBinding Binding)> _items = new();

        internal BindingMap(Document document) { _document = document; }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        private static Guid? GuidOf(Definition definition) => (definition as ExternalDefinition)?.GUID;

        public bool Insert(Definition key, Binding item) => Insert(key, item, null);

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

        public bool Contains(Definition key) => GuidOf(key) is Guid g && _items.ContainsKey(g);
        public bool Remove(Definition key) { _document.EnsureModifiable(); return GuidOf(key) is Guid g && _items.Remove(g); }

        public Binding this[Definition key] => GuidOf(key) is Guid g && _items.TryGetValue(g, out var e) ? e.Binding : null;

        public IEnumerator GetEnumerator() => _items.Values.Select(v => v.Binding).GetEnumerator();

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
