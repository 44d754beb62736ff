// Stand-in for Revit (RevitAPI): element ids, elements, parameters, definitions, categories and the enums the add-in names.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }

    public class Element
    {
        internal readonly List<Parameter> OwnParameters = new List<Parameter>();
        private string _name = "";

        protected Element(Document document)
        {
            Document = document;
            Id = document?.Register(this) ?? ElementId.InvalidElementId;
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public virtual Category Category { get; internal set; }
        public virtual Location Location { get; internal set; }
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        internal ElementId SystemMembership { get; set; } = ElementId.InvalidElementId;

        public virtual string Name
        {
            get => _name;
            set { Document?.EnsureModifiable(); _name = value; }
        }

        internal void SetNameInternal(string name) => _name = name;

        public ElementId GetTypeId() => TypeId;

        /// <summary>Elemente, die mit diesem gelöscht werden.</summary>
        internal virtual IEnumerable<Element> Dependents() => Enumerable.Empty<Element>();
        internal virtual void OnDeleting() { }

        public bool IsHidden(View view) => view.IsElementHidden(Id);

        /// <summary>Eigene Parameter und die über die BindingMap an die Kategorie gebundenen.</summary>
        public ParameterSet Parameters
        {
            get
            {
                Document?.ParameterBindings.AttachTo(this);
                return new ParameterSet(OwnParameters);
            }
        }

        public IList<Parameter> GetParameters(string name) =>
            Parameters.Cast<Parameter>().Where(p => p.Definition.Name == name).ToList();

        public Parameter get_Parameter(Guid guid) =>
            Parameters.Cast<Parameter>().FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter get_Parameter(BuiltInParameter builtInParameter) =>
            Parameters.Cast<Parameter>().FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == builtInParameter);

        /// <summary>Legt einen Parameter an (Modelldatei, gebundene Shared Parameter).</summary>
        internal Parameter AddParameter(Definition definition, StorageType storageType, Guid? guid = null)
        {
            var p = new Parameter(this, definition, storageType, guid);
            OwnParameters.Add(p);
            return p;
        }
    }

    public class ElementType : Element
    {
        protected ElementType(Document document) : base(document) { }
        public string FamilyName { get; internal set; } = "";
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation);
            SetNameInternal("Project Information");
        }
    }

    public class SharedParameterElement : Element
    {
        internal SharedParameterElement(Document document, ExternalDefinition definition) : base(document)
        {
            Definition = definition;
            SetNameInternal(definition.Name);
        }

        internal ExternalDefinition Definition { get; }
        public Guid GuidValue => Definition.GUID;
        public InternalDefinition GetDefinition() => Definition;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }

    public enum StorageType { Integer, Double, String, ElementId }

    public class Parameter
    {
        private readonly Guid? _guid;
        private object _value;

        internal Parameter(Element element, Definition definition, StorageType storageType, Guid? guid)
        {
            Element = element; Definition = definition; StorageType = storageType; _guid = guid;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsShared => _guid.HasValue;
        public Guid GUID => _guid ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
        public bool IsReadOnly { get; internal set; }
        public bool HasValue => _value != null;

        /// <summary>Längen werden in Fuß gespeichert und in Millimetern angezeigt.</summary>
        internal bool IsLength { get; set; }
        internal object RawValue { get => _value; set => _value = value; }

        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public double AsDouble() => StorageType == StorageType.Double && _value is double d ? d : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && _value is int i ? i : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (_value as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    return (IsLength ? AsDouble() * 304.8 : AsDouble()).ToString("0.##", CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? (AsInteger() != 0 ? "Yes" : "No") : AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var e = Element.Document?.GetElement(AsElementId());
                    return e?.Name ?? "";
                default:
                    return AsString();
            }
        }

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType type, object value)
        {
            Element.Document?.EnsureModifiable();
            if (IsReadOnly || type != StorageType)
                return false;
            _value = value;
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Definition
    {
        public string Name { get; internal set; } = "";
        internal ForgeTypeId DataType { get; set; } = SpecTypeId.String.Text;
        internal ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        {
            Name = name; BuiltInParameter = builtInParameter;
        }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : InternalDefinition
    {
        internal ExternalDefinition(string name, Guid guid, ForgeTypeId dataType) : base(name)
        {
            GUID = guid; DataType = dataType;
        }
        public Guid GUID { get; }
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
        }

        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public bool IsTagCategory => false;
        public CategoryType CategoryType => BuiltInCategory == BuiltInCategory.OST_RvtLinks || BuiltInCategory == BuiltInCategory.OST_Views
            ? CategoryType.Internal : CategoryType.Model;

        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);
    }

    public enum CategoryType { Model, Internal }

    public class Categories : IEnumerable
    {
        private readonly Dictionary<BuiltInCategory, Category> _items;
        internal Categories() { _items = Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Distinct().ToDictionary(c => c, c => new Category(c)); }
        public Category get_Item(BuiltInCategory builtInCategory) => _items.TryGetValue(builtInCategory, out var c) ? c : null;
        public IEnumerator GetEnumerator() => _items.Values.GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (Contains(element)) return false; _items.Add(element); return true; }
        public bool Contains(Element element) => _items.Any(e => e.Id == element.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    }

    public static class UnitUtils
    {
        private static double PerFoot(ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? 304.8 : 1.0;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerFoot(unitTypeId);
    }

    /// <summary>Kategorien mit den Zahlenwerten, die Revit für sie verwendet.</summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_GenericModel = -2000151,
        OST_Views = -2000279,
        OST_MechanicalEquipment = -2001140,
        OST_RvtLinks = -2001352,
        OST_ProjectInformation = -2003101,
        OST_PipingSystem = -2008043,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_FlexPipeCurves = -2008050,
        OST_PipeAccessory = -2008055,
        OST_PipeInsulations = -2008122,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        SYMBOL_NAME_PARAM = -1002002,
        RBS_PIPE_DIAMETER_PARAM = -1140228,
        RBS_PIPE_OUTER_DIAMETER = -1140237,
        VIEW_FILTERS = -1006963,
        VIEW_PHASE_FILTER = -1012101,
    }

    public enum ViewDetailLevel { Coarse, Fine }
    public enum DisplayStyle { HLR, ShadingWithEdges }
    public enum ViewFamily { ThreeDimensional }
    public enum ConnectorType { End = 1, Curve = 2, Reference = 32, MasterSurface = 96 }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string message) : base(message) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } }
}
