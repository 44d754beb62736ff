// Stand-in for Revit (RevitAPI): views, view templates, filters and graphic overrides - bookkeeping only, nothing is drawn.
namespace Autodesk.Revit.DB
{
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            ProjectionLineColor = other.ProjectionLineColor;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor;
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            Transparency = other.Transparency;
            ProjectionLineWeight = other.ProjectionLineWeight;
        }

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100)
                throw new Autodesk.Revit.Exceptions.ArgumentException("transparency must be between 0 and 100.");
            Transparency = transparency; return this;
        }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document)
        {
            SetNameInternal(name);
            ViewFamily = viewFamily;
        }
        public ViewFamily ViewFamily { get; }
    }

    /// <summary>Gefilterte Einstellungen einer Ansicht (Filter mit Überschreibung, Sichtbarkeit und Aktivierung).</summary>
    internal class ViewFilterSettings
    {
        public OverrideGraphicSettings Overrides = new OverrideGraphicSettings();
        public bool Visible = true;
        public bool Enabled = true;
    }

    public class View : Element
    {
        private ElementId _templateId = ElementId.InvalidElementId;
        internal readonly Dictionary<ElementId, ViewFilterSettings> Filters = new Dictionary<ElementId, ViewFilterSettings>();
        internal readonly HashSet<ElementId> HiddenCategories = new HashSet<ElementId>();
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> CategoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> ElementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly HashSet<ElementId> HiddenElements = new HashSet<ElementId>();
        internal List<ElementId> NonControlledTemplateParameterIds = new List<ElementId>();

        internal static readonly ElementId[] TemplateParameterIds =
        {
            new ElementId(BuiltInParameter.VIEW_FILTERS), new ElementId(BuiltInParameter.VIEW_PHASE_FILTER),
        };

        internal View(Document document, string name) : base(document)
        {
            SetNameInternal(UniqueName(document, name));
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Views);
            AddParameter(new InternalDefinition("Phase Filter", BuiltInParameter.VIEW_PHASE_FILTER), StorageType.ElementId).RawValue = ElementId.InvalidElementId;
        }

        private static string UniqueName(Document document, string name)
        {
            string candidate = name;
            for (int i = 1; new FilteredElementCollector(document).OfClass(typeof(View)).Any(v => v.Name == candidate); i++)
                candidate = $"{name} {i}";
            return candidate;
        }

        public override string Name
        {
            get => base.Name;
            set
            {
                Document.EnsureModifiable();
                if (new FilteredElementCollector(Document).OfClass(typeof(View)).Any(v => v != this && ((View)v).IsTemplate == IsTemplate && v.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique.");
                SetNameInternal(value);
            }
        }

        public bool IsTemplate { get; internal set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public bool ArePointCloudsHidden { get; set; }
        public bool AreAnalyticalModelCategoriesHidden { get; set; }
        public bool AreCoordinationModelHandlesHidden { get; set; }
        public bool AreAnnotationCategoriesHidden { get; set; }
        public bool AreImportCategoriesHidden { get; set; }

        public ElementId ViewTemplateId
        {
            get => _templateId;
            set
            {
                Document.EnsureModifiable();
                if (value != ElementId.InvalidElementId && !(Document.GetElement(value) is View t && t.IsTemplate))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("viewTemplateId is not a valid view template.");
                _templateId = value;
            }
        }

        /// <summary>Die Vorlage bestimmt die Filter, wenn sie VIEW_FILTERS steuert.</summary>
        private View FilterOwner =>
            Document.GetElement(_templateId) is View t && t.GetTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIEW_FILTERS)) ? t : this;

        private ViewFilterSettings FilterSettings(ElementId filterId) =>
            FilterOwner.Filters.TryGetValue(filterId, out var s) ? s : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");

        public ICollection<ElementId> GetFilters() => FilterOwner.Filters.Keys.ToList();
        public void AddFilter(ElementId filterId)
        {
            Document.EnsureModifiable();
            if (!(Document.GetElement(filterId) is ParameterFilterElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("filterId is not a filter.");
            if (!FilterOwner.Filters.ContainsKey(filterId)) FilterOwner.Filters[filterId] = new ViewFilterSettings();
        }
        public void RemoveFilter(ElementId filterId) { Document.EnsureModifiable(); FilterOwner.Filters.Remove(filterId); }
        public void SetFilterOverrides(ElementId filterId, OverrideGraphicSettings settings) { Document.EnsureModifiable(); FilterSettings(filterId).Overrides = new OverrideGraphicSettings(settings); }
        public void SetIsFilterEnabled(ElementId filterId, bool enable) { Document.EnsureModifiable(); FilterSettings(filterId).Enabled = enable; }

        public bool CanCategoryBeHidden(ElementId categoryId) => Category.GetCategory(Document, categoryId) != null;
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document.EnsureModifiable();
            if (hide) HiddenCategories.Add(categoryId); else HiddenCategories.Remove(categoryId);
        }
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings settings) { Document.EnsureModifiable(); CategoryOverrides[categoryId] = new OverrideGraphicSettings(settings); }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) { Document.EnsureModifiable(); ElementOverrides[elementId] = new OverrideGraphicSettings(settings); }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            ElementOverrides.TryGetValue(elementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void HideElements(ICollection<ElementId> elementIds)
        {
            Document.EnsureModifiable();
            // Typen (z. B. RevitLinkType) lassen sich in keiner Ansicht ausblenden
            if (elementIds.Any(id => Document.GetElement(id) is ElementType))
                throw new ArgumentException("One or more of the elements cannot be hidden in the view.", nameof(elementIds));
            foreach (var id in elementIds) HiddenElements.Add(id);
        }
        internal bool IsElementHidden(ElementId id) => HiddenElements.Contains(id);

        public View CreateViewTemplate()
        {
            Document.EnsureModifiable();
            var template = new View3D(Document, Name + " Template") { IsTemplate = true };
            template.ApplyViewTemplateParameters(this);
            return template;
        }

        /// <summary>Übernimmt die Einstellungen der Ansicht in diese Vorlage.</summary>
        public void ApplyViewTemplateParameters(View sourceView)
        {
            Document.EnsureModifiable();
            Filters.Clear();
            foreach (var kv in sourceView.Filters)
                Filters[kv.Key] = new ViewFilterSettings { Overrides = new OverrideGraphicSettings(kv.Value.Overrides), Visible = kv.Value.Visible, Enabled = kv.Value.Enabled };
            HiddenCategories.Clear(); HiddenCategories.UnionWith(sourceView.HiddenCategories);
            CategoryOverrides.Clear(); foreach (var kv in sourceView.CategoryOverrides) CategoryOverrides[kv.Key] = kv.Value;
            DetailLevel = sourceView.DetailLevel;
            DisplayStyle = sourceView.DisplayStyle;
        }

        public IList<ElementId> GetTemplateParameterIds() =>
            IsTemplate ? TemplateParameterIds.Where(id => !NonControlledTemplateParameterIds.Contains(id)).ToList() : new List<ElementId>();
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids) { Document.EnsureModifiable(); NonControlledTemplateParameterIds = ids.ToList(); }
    }

    public class View3D : View
    {
        internal View3D(Document document, string name) : base(document, name) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.EnsureModifiable();
            return CreateIsometricInternal(document, viewFamilyTypeId, "3D View");
        }

        internal static View3D CreateIsometricInternal(Document document, ElementId viewFamilyTypeId, string name)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType vft) || vft.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            return new View3D(document, name) { TypeId = viewFamilyTypeId };
        }
    }

    public abstract class FilterRule
    {
        protected FilterRule(ElementId parameterId) { ParameterId = parameterId; }
        public ElementId ParameterId { get; }
    }

    /// <summary>Regel über einen Parameterwert: Equals, NotEquals oder HasValue.</summary>
    internal class ValueFilterRule : FilterRule
    {
        public ValueFilterRule(ElementId parameterId, string kind, object value) : base(parameterId) { Kind = kind; Value = value; }
        public string Kind { get; }
        public object Value { get; }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameterId, string value) => new ValueFilterRule(parameterId, "Equals", value);
        public static FilterRule CreateNotEqualsRule(ElementId parameterId, int value) => new ValueFilterRule(parameterId, "NotEquals", value);
        public static FilterRule CreateHasValueParameterRule(ElementId parameterId) => new ValueFilterRule(parameterId, "HasValue", null);
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        public IList<FilterRule> GetRules() => _rules.ToList();
    }

    public class ParameterFilterElement : Element
    {
        private ElementFilter _filter;
        private List<ElementId> _categories;

        private ParameterFilterElement(Document document, string name, ICollection<ElementId> categories) : base(document)
        {
            SetNameInternal(name);
            _categories = categories.ToList();
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            document.EnsureModifiable();
            if (!IsNameUnique(document, name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use by another filter.");
            return new ParameterFilterElement(document, name, categories);
        }

        public static bool IsNameUnique(Document document, string name) =>
            !new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement)).Any(f => f.Name == name);

        public bool SetElementFilter(ElementFilter elementFilter) { Document.EnsureModifiable(); _filter = elementFilter; return true; }
        public ElementFilter GetElementFilter() => _filter;
        public ICollection<ElementId> GetCategories() => _categories.ToList();
    }
}
