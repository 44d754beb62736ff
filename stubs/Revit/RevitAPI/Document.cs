// Stand-in for Revit (RevitAPI): the document with its elements, transactions and element collector.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class ProjectLocation : Element
    {
        internal ProjectLocation(Document document) : base(document) { SetNameInternal("Internal"); }
        internal Transform TotalTransform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => new Transform(TotalTransform);
    }

    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private long _nextId = 1000;
        private View _activeView;

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName ?? "";
            Title = Path.GetFileNameWithoutExtension(PathName);
            ParameterBindings = new BindingMap(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ProjectInformation = new ProjectInfo(this);
            ActiveProjectLocation = new ProjectLocation(this);
            new FillPatternElement(this, "<Solid fill>", true);
            var family3D = new ViewFamilyType(this, "3D View", ViewFamily.ThreeDimensional);
            _activeView = View3D.CreateIsometricInternal(this, family3D.Id, "{3D}");
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsFamilyDocument { get; internal set; }
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public ProjectInfo ProjectInformation { get; }
        public ProjectLocation ActiveProjectLocation { get; }
        public View ActiveView { get => _activeView; internal set => _activeView = value; }

        internal Transaction OpenTransaction { get; set; }
        public bool IsModifiable => OpenTransaction != null;

        internal void EnsureModifiable()
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Attempt to modify the model outside of transaction.");
        }

        internal ElementId Register(Element element)
        {
            var id = new ElementId(_nextId++);
            _elements[id] = element;
            return id;
        }

        internal void Reassign(Element element, long id)
        {
            _elements.Remove(element.Id);
            element.Id = new ElementId(id);
            _elements[element.Id] = element;
            _nextId = Math.Max(_nextId, id + 1);
        }

        internal IEnumerable<Element> AllElements => _elements.Values;

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            EnsureModifiable();
            var element = GetElement(elementId);
            if (element == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId>();
            foreach (var dependent in element.Dependents().ToList())
                deleted.AddRange(Delete(dependent.Id));
            element.OnDeleting();
            _elements.Remove(elementId);
            deleted.Add(elementId);
            return deleted;
        }

        /// <summary>Die Familie heißt wie die Datei; sie erhält einen Typ gleichen Namens mit zwei gegenüberliegenden End-Connectoren.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            EnsureModifiable();
            family = null;
            if (!File.Exists(filename))
                return false;
            string name = Path.GetFileNameWithoutExtension(filename);
            if (new FilteredElementCollector(this).OfClass(typeof(Family)).Any(f => f.Name == name))
                return false;
            family = new Family(this, name, Settings.Categories.get_Item(BuiltInCategory.OST_PipeFitting));
            var symbol = new FamilySymbol(this, family, name);
            symbol.ConnectorDefinitions.Add(new ConnectorDefinition(new XYZ(0, 0, 0), new XYZ(0, 0, 1), 0));
            symbol.ConnectorDefinitions.Add(new ConnectorDefinition(new XYZ(0, 0, 0), new XYZ(0, 0, -1), 0));
            return true;
        }

        public void Regenerate() { }

        public void SaveAs(string filepath) { ModelFile.Save(this, filepath); PathName = filepath; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _document = document; }
        public TransactionStatus GetStatus() => _status;

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet.");
            _document.OpenTransaction = null;
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no active transaction open in the document.");
            return TransactionStatus.Started;
        }

        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        public TransactionGroup(Document document, string name) { _document = document; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started while a transaction is open.");
            return TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public abstract class ElementFilter
    {
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.AllElements.ToList();
        }

        /// <summary>Nur die in der Ansicht sichtbaren Modellelemente.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _elements = document.AllElements
                .Where(e => e is not ElementType && e is not View && e.Category != null && e.Category.CategoryType == CategoryType.Model)
                .Where(e => !view.IsElementHidden(e.Id) && !view.GetCategoryHidden(e.Category.Id))
                .ToList();
        }

        public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { _elements = _elements.Where(e => e.Category?.Id == categoryId); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _elements = _elements.Where(e => e is not ElementType); return this; }

        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            _document.EnsureModifiable();
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            return new FamilyInstance(_document, symbol, Transform.CreateTranslation(location));
        }
    }

    public class Application
    {
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}
