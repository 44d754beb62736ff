// Stand-in for Revit (RevitAPI): locations, connectors, pipes, family instances, families and piping systems.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class Location
    {
        internal Element Owner { get; set; }
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public class LocationPoint : Location
    {
        public XYZ Point => ((FamilyInstance)Owner).Transform.Origin;

        public override bool Rotate(Line axis, double angle)
        {
            Owner.Document.EnsureModifiable();
            var fi = (FamilyInstance)Owner;
            fi.Transform = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).Multiply(fi.Transform);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }

    /// <summary>Connector-Definition eines Familientyps im lokalen Koordinatensystem.</summary>
    internal class ConnectorDefinition
    {
        public ConnectorDefinition(XYZ origin, XYZ direction, double radius) { Origin = origin; Direction = direction; Radius = radius; }
        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public double Radius { get; }
    }

    public class Connector
    {
        private readonly List<Connector> _refs = new List<Connector>();
        private readonly Func<XYZ> _origin;
        private readonly Func<XYZ> _direction;

        internal Connector(Element owner, int id, Func<XYZ> origin, Func<XYZ> direction, Func<double> radius)
        {
            Owner = owner; Id = id; _origin = origin; _direction = direction; RadiusSource = radius;
        }

        internal Func<double> RadiusSource { get; }
        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public XYZ Origin => _origin();
        public double Radius => RadiusSource();
        public bool IsConnected => _refs.Count > 0;
        public MEPSystem MEPSystem => Owner.Document.GetElement(Owner.SystemId()) as MEPSystem;

        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = _direction().Normalize();
                XYZ x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX.CrossProduct(z).Normalize();
                var t = Transform.Identity;
                t.Origin = Origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
                return t;
            }
        }

        public ConnectorSet AllRefs => new ConnectorSet(_refs);

        public bool IsConnectedTo(Connector other) => _refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            Owner.Document.EnsureModifiable();
            if (other == null || other == this || IsConnectedTo(other))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors cannot be connected.");
            _refs.Add(other);
            other._refs.Add(this);
            // Das Element ohne System übernimmt das System des anderen (Revit: Teil des Rohrnetzes)
            if (Owner.SystemId() == ElementId.InvalidElementId) Owner.SystemMembership = other.Owner.SystemId();
            else if (other.Owner.SystemId() == ElementId.InvalidElementId) other.Owner.SystemMembership = Owner.SystemId();
        }

        public void DisconnectFrom(Connector other)
        {
            Owner.Document.EnsureModifiable();
            if (!IsConnectedTo(other))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            _refs.Remove(other);
            other._refs.Remove(this);
        }

        internal void DisconnectAll()
        {
            foreach (var other in _refs.ToList()) { other._refs.Remove(this); _refs.Remove(other); }
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ConnectorManager
    {
        internal ConnectorManager(List<Connector> connectors) { ConnectorList = connectors; }
        internal List<Connector> ConnectorList { get; }
        public ConnectorSet Connectors => new ConnectorSet(ConnectorList);
        public Connector Lookup(int index) => ConnectorList.FirstOrDefault(c => c.Id == index);
    }

    internal static class MepMembership
    {
        public static ElementId SystemId(this Element element) =>
            element is MEPSystem ? element.Id : element.Document.GetElement(element.SystemMembership) != null ? element.SystemMembership : ElementId.InvalidElementId;

        public static ConnectorManager GetConnectorManager(this Element element) =>
            element is MEPCurve c ? c.ConnectorManager : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
    }

    public class MEPCurve : Element
    {
        private readonly List<Connector> _connectors = new List<Connector>();

        internal MEPCurve(Document document, XYZ start, XYZ end, double diameter) : base(document)
        {
            var location = new LocationCurve { Owner = this, Curve = Line.CreateBound(start, end) };
            Location = location;
            var diameterParam = AddParameter(new InternalDefinition("Diameter", BuiltInParameter.RBS_PIPE_DIAMETER_PARAM) { DataType = SpecTypeId.Length }, StorageType.Double);
            diameterParam.IsLength = true;
            diameterParam.RawValue = diameter;
            XYZ P(int i) => location.Curve.GetEndPoint(i);
            _connectors.Add(new Connector(this, 0, () => P(0), () => P(0) - P(1), () => Diameter / 2));
            _connectors.Add(new Connector(this, 1, () => P(1), () => P(1) - P(0), () => Diameter / 2));
            ConnectorManager = new ConnectorManager(_connectors);
        }

        public ConnectorManager ConnectorManager { get; }
        /// <summary>Wie in Revit: der Name eines Rohrs ist der Name seines Typs.</summary>
        public override string Name { get => Document.GetElement(TypeId)?.Name ?? base.Name; set => base.Name = value; }
        public double Diameter => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();

        internal override void OnDeleting() => _connectors.ForEach(c => c.DisconnectAll());
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document, Family family, string name) : base(document)
        {
            Family = family;
            FamilyName = family.Name;
            Category = family.FamilyCategory;
            SetNameInternal(name);
        }

        public Family Family { get; }
        public bool IsActive { get; private set; }
        public void Activate() { Document.EnsureModifiable(); IsActive = true; }
        internal List<ConnectorDefinition> ConnectorDefinitions { get; } = new List<ConnectorDefinition>();

        internal override IEnumerable<Element> Dependents() =>
            new FilteredElementCollector(Document).OfClass(typeof(FamilyInstance)).Where(i => ((FamilyInstance)i).Symbol == this);
    }

    public class Family : Element
    {
        internal Family(Document document, string name, Category category) : base(document)
        {
            SetNameInternal(name);
            FamilyCategory = category;
        }

        public Category FamilyCategory { get; }
        public ISet<ElementId> GetFamilySymbolIds() => Dependents().Select(s => s.Id).ToHashSet();

        internal override IEnumerable<Element> Dependents() =>
            new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Where(s => ((FamilySymbol)s).Family == this);
    }

    public class MEPModel
    {
        internal MEPModel(ConnectorManager connectorManager) { ConnectorManager = connectorManager; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(ConnectorManager connectorManager) : base(connectorManager) { }
    }

    public class FamilyInstance : Element
    {
        private readonly List<Connector> _connectors = new List<Connector>();

        internal FamilyInstance(Document document, FamilySymbol symbol, Transform transform) : base(document)
        {
            Symbol = symbol;
            TypeId = symbol.Id;
            Category = symbol.Category;
            Transform = transform;
            Location = new LocationPoint { Owner = this };
            SetNameInternal(symbol.Name);
            // Typname wie in Revit auch an der Instanz lesbar (Filterregeln auf SYMBOL_NAME_PARAM)
            var typeName = AddParameter(new InternalDefinition("Type Name", BuiltInParameter.SYMBOL_NAME_PARAM), StorageType.String);
            typeName.RawValue = symbol.Name;
            typeName.IsReadOnly = true;
            int i = 0;
            foreach (var def in symbol.ConnectorDefinitions)
            {
                var d = def;
                _connectors.Add(new Connector(this, i++, () => Transform.OfPoint(d.Origin), () => Transform.OfVector(d.Direction), () => d.Radius));
            }
            MEPModel = _connectors.Count > 0 ? new MechanicalFitting(new ConnectorManager(_connectors)) : null;
        }

        internal Transform Transform { get; set; }
        public FamilySymbol Symbol { get; }
        public MEPModel MEPModel { get; }
        public Transform GetTransform() => new Transform(Transform);
        public GeometryElement GetOriginalGeometry(Options options) => new GeometryElement();

        internal override void OnDeleting() => _connectors.ForEach(c => c.DisconnectAll());
    }

    public class MEPSystem : Element
    {
        internal MEPSystem(Document document, string name) : base(document) { SetNameInternal(name); }

        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in Document.AllElements.Where(e => e is not MEPSystem && e.SystemId() == Id).OrderBy(e => e.Id))
                    set.Insert(e);
                return set;
            }
        }
    }

    public class FillPattern
    {
        internal FillPattern(bool solid) { IsSolidFill = solid; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        internal FillPatternElement(Document document, string name, bool solid) : base(document)
        {
            SetNameInternal(name);
            _pattern = new FillPattern(solid);
        }
        public FillPattern GetFillPattern() => _pattern;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        internal Pipe(Document document, XYZ start, XYZ end, double diameter) : base(document, start, end, diameter)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves);
        }
    }

    public class PipeType : ElementType
    {
        internal PipeType(Document document, string name) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves);
            FamilyName = "Pipe Types";
            SetNameInternal(name);
        }
    }

    public class PipingSystem : MEPSystem
    {
        internal PipingSystem(Document document, string name) : base(document, name)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_PipingSystem);
        }

        public ElementSet PipingNetwork => Elements;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeInsulation : Element
    {
        internal PipeInsulation(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_PipeInsulations);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType
    {
        internal RevitLinkType(Document document, string name) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_RvtLinks);
            SetNameInternal(name);
        }
    }

    /// <summary>Ein platzierter Revit-Link; ausblenden lässt sich nur dieser, nicht sein Typ.</summary>
    public class RevitLinkInstance : Element
    {
        internal RevitLinkInstance(Document document, RevitLinkType type) : base(document)
        {
            Category = type.Category;
            TypeId = type.Id;
        }
    }
}
