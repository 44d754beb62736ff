/*
 * Keeps one isometric 3D view per open Revit document for piping elements, and drives the named
 * parameter filters and per-element graphic overrides that colour those elements. State for each
 * document sits in DocInfos under the key from GetDocKey. IsCurrentViewWorkingView and
 * ActivateWorkingView find the view either from the cached WorkingViewId or by reading the
 * identifier shared parameter, and ActivateWorkingView falls back to CreateWorkingView.
 * CreateWorkingView builds the view, its filters and a view template inside one transaction.
 * ToggleFilter, SetSelectedElements and VisualizeSelectedElements open their own transactions,
 * while VisualizeParsingResultsToElements writes overrides without opening one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static SOLRONIX.PCF_Builder;

namespace SOLRONIX
{
    /// <summary>
    /// Static holder, so DocInfos and the lookup tables are shared by every caller in the add-in
    /// for as long as it is loaded.
    /// </summary>
    public static class WorkingView
    {
        #region Fields

        // Name and identifiers
        public static readonly string WorkingViewName = "SOLRONIX-3D-WORKING-VIEW";
        /// <summary>
        /// Shared parameter whose value marks a view as the working view; both lookups read it by
        /// this GUID and compare its string form with WorkingViewIdentifier.
        /// </summary>
        public static readonly Guid WorkingViewIdentifierGuid = new Guid("691243b0-a6a9-45ff-9903-9e911aee87d0");
        /// <summary>
        /// Written onto the view as the last step of CreateWorkingView and compared with ==, so the
        /// match is exact and case-sensitive.
        /// </summary>
        public static readonly string WorkingViewIdentifier = "-- solronix -- working -- view --";

        /// <summary>
        /// Keyed by GetDocKey. In this file entries are only added by IsCurrentViewWorkingView; the
        /// Visualize methods return without doing anything while a document has no entry yet.
        /// </summary>
        public static Dictionary<string, DocumentInformation> DocInfos = new Dictionary<string, DocumentInformation>();

        // Filter names mapped to enum values
        public static readonly Dictionary<Filter, string> filterNames = new Dictionary<Filter, string>
        {
            { Filter.DefaultFilter, "PCF_DEFAULT_FILTER" },
            { Filter.SelectedFilter, "PCF_SELECTED_FILTER" },
            { Filter.CheckGreenFilter, "PCF_OKAY_FILTER" },
            { Filter.CheckYellowFilter, "PCF_WARNING_FILTER" },
            { Filter.CheckRedFilter, "PCF_ERROR_FILTER" },
            { Filter.SplitPointFilter, "PCF_SPLIT_POINT_FILTER" }
        };

        // GUIDs and shared parameters mapped to enum values
        public static readonly Dictionary<Filter, Tuple<Guid, string>> filterGuids = new Dictionary<Filter, Tuple<Guid, string>>
        {
            { Filter.SelectedFilter, Tuple.Create(new Guid("69044c0c-db06-dc5f-d0f5-8c09749a44dd"), "") },
            { Filter.CheckGreenFilter, Tuple.Create(new Guid("693b12cd-8ebe-2dc3-a269-3a7046ce6ea1"), "Okay") },
            { Filter.CheckYellowFilter, Tuple.Create(new Guid("693b12cd-8ebe-2dc3-a269-3a7046ce6ea1"), "Warning") },
            { Filter.CheckRedFilter, Tuple.Create(new Guid("693b12cd-8ebe-2dc3-a269-3a7046ce6ea1"), "Error") }
        };

        // Categories for filtering
        public static readonly List<ElementId> ElementCategories = new List<ElementId>
        {
            new ElementId(BuiltInCategory.OST_MechanicalEquipment), // Mechanische Geräte
            new ElementId(BuiltInCategory.OST_PipeAccessory),       // Rohrzubehör
            new ElementId(BuiltInCategory.OST_PipeFitting),         // Rohrformteile
            new ElementId(BuiltInCategory.OST_PipeInsulations),     // Rohrdämmung
            new ElementId(BuiltInCategory.OST_PipeCurves)           // Rohre
        };

        #endregion

        #region Public Methods
        /// <summary>
        /// Looks first at the cached WorkingViewId and then at the identifier parameter. A
        /// parameter match is cached, so later calls for the same view return on the id comparison
        /// without reading the parameter.
        /// </summary>
        public static bool IsCurrentViewWorkingView(View view)
        {
            // A null view, a null document or a family document always yields false and creates no
            // DocInfos entry.
            if (view == null)
                return false;

            Document doc = view.Document;
            if (doc == null || doc.IsFamilyDocument)
                return false;

            string docKey = GetDocKey(doc);
            // First contact with a document creates its DocumentInformation. This is where the
            // entry later read by ActivateWorkingView and the Visualize methods comes from.
            if (!DocInfos.TryGetValue(docKey, out DocumentInformation docInfo))
            {
                Logger.Write($"Neues DocInfo für '{docKey}' wird angelegt.", LogLevel.Debug);
                docInfo = new DocumentInformation(doc);
                DocInfos[docKey] = docInfo;
            }

            // Kurzpfad: wenn schon bekannt, sofort zurückgeben
            if (docInfo.WorkingViewId == view.Id)
                return true;

            // Neuer Pfad: Parameter-Check
            var workingViewParam = ParameterHelper.GetElementParameterValueByGuid(view, WorkingViewIdentifierGuid);
            // A missing parameter (null) and any other value both count as "not the working view".
            bool isWorkingView = workingViewParam != null && workingViewParam.ToString() == WorkingViewIdentifier;

            if (isWorkingView)
            {
                // Overwrites any id cached before, so if several views carry the identifier, the
                // one checked last becomes the cached working view.
                docInfo.WorkingViewId = view.Id;
                Logger.Write($"WorkingViewId für '{docKey}' gesetzt auf {VersionSaveRevitHelper.GetElementId(view)}.", LogLevel.Debug);
            }

            return isWorkingView;
        }

        /// <summary>
        /// Tries three sources in order: the cached id, a scan of existing 3D views for the
        /// identifier, and then a newly created view. The view found or created here is not written
        /// back into DocInfos; that only happens in IsCurrentViewWorkingView.
        /// </summary>
        public static void ActivateWorkingView(UIDocument uiDoc)
        {
            // Without a UIDocument there is no view to switch, so nothing happens.
            if (uiDoc == null)
                return;

            Document doc = uiDoc.Document;
            string docKey = GetDocKey(doc);

            // Gültige WorkingViewId verwenden, falls vorhanden
            if (DocInfos.ContainsKey(docKey))
            {
                ElementId workingViewId = DocInfos[docKey].WorkingViewId;
                // The cache can hold null or InvalidElementId before any working view has been
                // recognised; both cases fall through to the scan.
                if (workingViewId != null && workingViewId != ElementId.InvalidElementId)
                {
                    // Wenn die Arbeitsansicht definiert ist, verwende diese
                    View3D viewElement = doc.GetElement(workingViewId) as View3D;
                    // GetElement returns null for a deleted view or an id that is not a View3D,
                    // and templates cannot be shown as the active view; all of these fall through
                    // to the scan instead of failing.
                    if (viewElement != null && !viewElement.IsTemplate)
                    {
                        uiDoc.ActiveView = viewElement;
                        return; // Frühe Rückgabe, da eine gültige Ansicht gefunden wurde
                    }
                }
            }

            // Vorhandene Arbeitsansicht suchen
            try
            {
                // Checks every non-template 3D view and takes the first whose identifier parameter
                // matches. The order is whatever the collector yields, so with several marked
                // views any one of them may be chosen.
                View3D workingView = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(v => !v.IsTemplate)
                    .FirstOrDefault(v =>
                    {
                        // Shared Parameter prüfen (statt BuiltInParameter)
                        var val = ParameterHelper.GetElementParameterValueByGuid(v, WorkingViewIdentifierGuid);
                        return val != null && val.ToString() == WorkingViewIdentifier;
                    });

                // Arbeitsansicht erstellen, falls keine vorhanden
                if (workingView == null)
                {
                    Logger.Write("Keine passende 3D-Arbeitsansicht gefunden. Es wird eine neue erstellt.", LogLevel.Info);
                    // CreateWorkingView returns null on failure; the null-conditional keeps id
                    // null in that case, and the view is then fetched again from the document as a
                    // View3D.
                    ElementId id = CreateWorkingView(uiDoc)?.Id;
                    workingView = id != null ? doc.GetElement(id) as View3D : null;

                    // Prüfung, ob die erstellte Ansicht erfolgreich erstellt wurde
                    if (workingView == null)
                    {
                        // Leaves the active view unchanged when creation failed.
                        Logger.Write("Fehler: Arbeitsansicht konnte nicht erstellt werden.", LogLevel.Error);
                        return;
                    }
                }

                // Zur Arbeitsansicht wechseln
                uiDoc.ActiveView = workingView;
            }
            catch (Exception e)
            {
                // Exceptions from the scan, the creation or the view switch are logged and
                // swallowed, so the caller never sees them.
                Logger.Write(e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Never returns null or empty. Example: a project saved as D:\Proj\Plant.rvt with title
        /// Plant.rvt gives "D:\Proj\Plant.rvt - Plant.rvt", and an unsaved document titled Project1
        /// gives "UNSAVED - Project1". Unsaved documents with the same title therefore share one
        /// DocInfos entry.
        /// </summary>
        public static string GetDocKey(Document doc)
        {
            if (doc == null)
            {
                Logger.Write("GetDocKey: Document ist null", LogLevel.Warning);
                return "NULLDOC";
            }

            // Pfad (für gespeicherte Projekte); falls nicht vorhanden, verwenden wir "UNSAVED"
            string path = !String.IsNullOrEmpty(doc.PathName) ? doc.PathName : "UNSAVED";

            // Titel als Fallback (sollte nie leer sein, aber sicherheitshalber)
            string title = !String.IsNullOrEmpty(doc.Title) ? doc.Title : "UNTITLED";

            return path + " - " + title;
        }

        /// <summary>
        /// Erzeugt eine neue 3D-Ansicht für das aktuelle Dokument.
        /// Außerdem werden notwendige Shared Parameter und Filter gesetzt.
        /// </summary>
        /// <param name="uiDoc">Aktuelles UIDocument</param>
        /// <returns>Die erstellte Arbeits-View oder null bei Fehler</returns>
        public static View CreateWorkingView(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;

            Logger.Write("Shared Parameter prüfen...");
            // Runs before the transaction below is opened, so whatever it changes is not undone by
            // the rollback in the catch block.
            SharedParameterManager.CheckAndUpdateParameters(doc);

            View3D workingView = null;

            // Uses the first 3D view family type the collector yields. If there is none, the
            // method returns null before any transaction is opened.
            ViewFamilyType viewFamilyType3D = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

            if (viewFamilyType3D == null)
            {
                Logger.Write("Kein gültiger ViewFamilyType für 3D-Ansichten gefunden", LogLevel.Error);
                return null;
            }

            Logger.Write("Abeitsansich erstellen...");
            // Every step from creating the view to setting the identifier shares this single
            // transaction, so a failure at any point rolls back the view, its filters and its
            // template together.
            using (var t = new Transaction(doc, "SOLRONIX - Create Working View"))
            {
                try
                {
                    t.Start();

                    Logger.Write("3D-Ansicht erstellen und umbenennen", LogLevel.Debug);
                    workingView = View3D.CreateIsometric(doc, viewFamilyType3D.Id);
                    // View names must be unique in a Revit document, so if a view with this name
                    // already exists the setter throws, the transaction is rolled back and the
                    // method returns null.
                    workingView.Name = WorkingViewName;

                    Logger.Write("Ansichtsvorlage und Filter entfernen, falls vorhanden", LogLevel.Debug);
                    // A new view can inherit a template from its view family type. The template is
                    // detached first so that the category, style and filter changes below apply to
                    // the view itself, and any filters it brought along are removed.
                    if (workingView.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        workingView.ViewTemplateId = ElementId.InvalidElementId;
                        var existingFilters = workingView.GetFilters();
                        foreach (var filterId in existingFilters)
                            workingView.RemoveFilter(filterId);
                    }

                    Logger.Write("Alle verlinkten Dokumente ausblenden", LogLevel.Debug);
                    // Links are hidden as elements, not by category, so each RevitLinkInstance is
                    // handled one by one.
                    HideRvtLinks(workingView);

                    Logger.Write("Alle Modellkategorien ausblenden", LogLevel.Debug);
                    // Tag categories are skipped and only model categories are taken. Hiding all
                    // of them first and then showing the five entries of ElementCategories leaves
                    // only piping visible; doing it the other way round would hide the piping
                    // categories again.
                    Categories categories = doc.Settings.Categories;
                    var modelCategories = categories
                        .Cast<Category>()
                        .Where(cat => cat.CategoryType == CategoryType.Model && !cat.IsTagCategory)
                        .ToList();

                    foreach (Category cat in modelCategories)
                    {
                        if (cat != null)
                        {
                            SetCategoryVisibility(workingView, cat, false);
                        }
                    }

                    Logger.Write("Nur relevante Modellkategorien einblenden", LogLevel.Debug);
                    foreach (ElementId catId in ElementCategories)
                    {
                        Category cat = Category.GetCategory(doc, catId);
                        if (cat != null)
                        {
                            SetCategoryVisibility(workingView, cat, true);
                        }
                    }

                    Logger.Write("Ansichtsstil setzen", LogLevel.Debug);
                    SetStylesforWorkingView(workingView);

                    Logger.Write("Phasenfilter auf 'None' setzen", LogLevel.Debug);
                    // InvalidElementId here means no phase filter, so elements from every phase
                    // are shown.
                    Parameter phaseFilterParam = workingView.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
                    if (phaseFilterParam != null && !phaseFilterParam.IsReadOnly)
                    {
                        phaseFilterParam.Set(ElementId.InvalidElementId);
                    }

                    Logger.Write("Filter erstellen...", LogLevel.Debug);
                    // Only the split-point and default filters are attached here. ToggleFilters
                    // only changes filters that are already attached to the view or its template,
                    // so the check-colour toggles further down have an effect only if those
                    // filters were attached elsewhere.
                    AddOrCreateFilterByName(doc, workingView, Filter.SplitPointFilter);
                    AddOrCreateFilterByName(doc, workingView, Filter.DefaultFilter);

                    Logger.Write("Ansichtsvorlage prüfen und ggf. ersetzen", LogLevel.Debug);
                    string templateName = WorkingViewName + "-TEMPLATE";

                    // The name match ignores case, so a template named in any casing is replaced.
                    View existingTemplate = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => v.IsTemplate && v.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));

                    if (existingTemplate != null)
                    {
                        doc.Delete(existingTemplate.Id);
                    }

                    // Ansichtsvorlage erstellen und zur WorkingView hinzufügen
                    View newTemplate = workingView.CreateViewTemplate();
                    // The name is assigned only after the old template has been deleted, so the
                    // unique-name rule is not broken.
                    newTemplate.Name = templateName;

                    // Vorlage ist die "autoritative" definition:
                    // Nimm alle aktuellen Parameterwerte (inkl. Filter-Overrides und Sichtbarkeiten) in sie auf.
                    newTemplate.ApplyViewTemplateParameters(workingView);
                    // An empty non-controlled list means the template controls every parameter,
                    // including VIEW_FILTERS. Because of this, ToggleFilters later edits the
                    // template's filters instead of the view's own.
                    newTemplate.SetNonControlledTemplateParameterIds(new List<ElementId>());

                    // Erst jetzt wird erstmalig die Vorlage der WorkingView zugewiesen
                    workingView.ViewTemplateId = newTemplate.Id;

                    Logger.Write("Filter deaktivieren", LogLevel.Debug);
                    // transactionneeded is false because this transaction is already open. Worked
                    // through: ToggleAllFilters disables all filters except DefaultFilter, then
                    // red, yellow, green and split-point are enabled again. SelectedFilter ends up
                    // disabled and DefaultFilter stays as it was added.
                    ToggleAllFilters(doc, workingView, false, false);
                    ToggleFilter(doc, workingView, Filter.CheckRedFilter, true, false);
                    ToggleFilter(doc, workingView, Filter.CheckYellowFilter, true, false);
                    ToggleFilter(doc, workingView, Filter.CheckGreenFilter, true, false);
                    ToggleFilter(doc, workingView, Filter.SplitPointFilter, true, false);

                    Logger.Write("Identifier-Wert setzen", LogLevel.Debug);
                    // The identifier is written last, so a view only becomes recognisable as the
                    // working view once every step before it has succeeded.
                    ParameterHelper.SetElementParameterValueByGuid(doc, workingView, WorkingViewIdentifierGuid, WorkingViewIdentifier);

                    t.Commit();

                    // Set after Commit because the active view cannot be changed while a
                    // transaction is open.
                    uiDoc.ActiveView = workingView;
                    Logger.Write("Arbeitsansicht erstellt.", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    // Any failure before the commit undoes every change made in the transaction,
                    // and null is returned instead of the partly built view.
                    Logger.Write(ex, LogLevel.Error);
                    t.RollBack();
                    return null;
                }
            }

            return workingView;
        }

        // Ansichtsstil setzen
        private static void SetStylesforWorkingView(View view)
        {
            // One try block covers all the settings, so a setting that throws stops the ones after
            // it, while those already applied stay in place.
            try
            {
                if (view != null)
                {
                    // Surface transparency 50% für die Rohrdämmung
                    OverrideGraphicSettings transparentOverride = new OverrideGraphicSettings();
                    transparentOverride.SetSurfaceTransparency(50);
                    // Category-level override at 50 percent surface transparency, which lets pipes
                    // inside their insulation be seen in the shaded view.
                    view.SetCategoryOverrides(new ElementId(BuiltInCategory.OST_PipeInsulations), transparentOverride);

                    // Punktwolken ausblenden
                    view.ArePointCloudsHidden = true;

                    // Analytische Modelle ausblenden
                    view.AreAnalyticalModelCategoriesHidden = true;

                    // Koordinationsmodell ausblenden
                    view.AreCoordinationModelHandlesHidden = true;

                    // 2D-Kategorien ausblenden
                    view.AreAnnotationCategoriesHidden = true;

                    // Importkategorien ausblenden
                    view.AreImportCategoriesHidden = true;

                    // Detailierungsstufe Fein
                    view.DetailLevel = ViewDetailLevel.Fine;

                    // Schattiert mit Kanten
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Error);
            }
        }

        // Alle RVT-Links ausblenden
        private static void HideRvtLinks(View view)
        {
            // Collects the RevitLinkInstance elements of the view's own document and hides only
            // those not yet hidden in this view.
            Document doc = view.Document;
            var RvtLinks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_RvtLinks)
                .OfClass(typeof(RevitLinkInstance))
                .ToElementIds();

            // With no links, or with all of them already hidden, the method returns before calling
            // HideElements.
            if (!RvtLinks.Any())
            {
                Logger.Write("Keine Revit-Links im Modell gefunden.", LogLevel.Debug);
                return;
            }

            // Hole sichtbare Links
            var visibleLinkIds = RvtLinks.Where(id => !doc.GetElement(id).IsHidden(view)).ToList();

            if (!visibleLinkIds.Any())
            {
                Logger.Write("Alle Revit-Links sind bereits ausgeblendet.", LogLevel.Debug);
                return;
            }

            view.HideElements(visibleLinkIds);
            Logger.Write($"{visibleLinkIds.Count} Revit-Links wurden ausgeblendet.", LogLevel.Debug);
        }

        // Kategorie in der Ansicht ausblenden oder anzeigen
        private static void SetCategoryVisibility(View view, Category cat, bool isVisible)
        {
            try
            {
                // GetCategoryHidden equal to isVisible means the current state is the opposite of
                // the one requested. Example: showing a hidden category gives true == true, so
                // SetCategoryHidden(id, false) runs. Categories that cannot be hidden are skipped
                // without a log entry.
                if (view.CanCategoryBeHidden(cat.Id) && view.GetCategoryHidden(cat.Id) == isVisible)
                {
                    view.SetCategoryHidden(cat.Id, !isVisible);
                }
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Error);
            }
        }

        // Hole den ElementId des Filters anhand des Namens
        public static ElementId GetFilterElementByName(Document doc, Filter filter)
        {
            string filterName;
            // Only enum values listed in filterNames can be resolved; any other value yields
            // InvalidElementId.
            if (!filterNames.TryGetValue(filter, out filterName))
                return ElementId.InvalidElementId; // Ungültiger Filter

            // Finds filters by name, ignoring case. The first match wins, so a user-made filter
            // with the same name is treated as this one.
            ParameterFilterElement filterElement = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .WhereElementIsNotElementType()
                .FirstOrDefault(f => f.Name.Equals(filterName, StringComparison.OrdinalIgnoreCase)) as ParameterFilterElement;

            return filterElement?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Marks the given elements through the filter's shared parameter. The filter is enabled
        /// first through ToggleFilter's own transaction, and then every element in the view gets
        /// its flag written in a second transaction.
        /// </summary>
        public static void SetSelectedElements(Document doc, View view, List<Element> elements, Filter filter)
        {
            // elements must not be null, because its ids are read before any check.
            var selectedIds = elements.Select(e => e.Id).ToList();

            ToggleFilter(doc, view, filter, true);

            // Only filters with a filterGuids entry carry a flag parameter, so DefaultFilter and
            // SplitPointFilter stop here once they have been enabled.
            if (!filterGuids.ContainsKey(filter))
                return;

            using (var t = new Transaction(doc, "SOLRONIX - Update Selected Elements"))
            {
                t.Start();
                try
                {

                    // Alle Elemente mit gültigem Parameter updaten
                    var allElements = new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .ToList();

                    // Covers every non-type element visible in the view, not just the given ones,
                    // so elements that are not passed in are reset to 0.
                    foreach (var element in allElements)
                    {
                        // The three check filters share one GUID, so passing any of them writes
                        // the same parameter.
                        Parameter param = element.get_Parameter(filterGuids[filter].Item1);
                        if (param != null && param.StorageType == StorageType.Integer && !param.IsReadOnly)
                        {
                            // Writes 1 for a passed element and 0 for the rest, and only when the
                            // value differs. Example: with elements {A} and stored values A=0,
                            // B=1, A becomes 1 and B becomes 0.
                            int newValue = selectedIds.Contains(element.Id) ? 1 : 0;
                            if (param.AsInteger() != newValue)
                                param.Set(newValue);
                        }
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    Logger.Write("Fehler in SetSelectedElements: " + ex.Message, LogLevel.Error);
                    t.RollBack();
                }
                // Logged whether the transaction committed or was rolled back.
                Logger.Write($"{selectedIds.Count} Elemente für Filter {filterNames[filter]} ausgewählt", LogLevel.Debug);
            }

        }

        // Filter ein-bzw ausblenden.
        // ACHTUNG, wenn ein Filter ausgeblendet wird, wird immer nur noch der oder die zuvor ausgeblendeten Filter ausgegeben !!!
        public static void ToggleFilter(Document doc, View view, Filter filter, bool enable, bool transactionneeded = true)
        {
            // Einzelnen Filter mit ToggleFilters setzen
            ToggleFilters(doc, view, new List<Filter> { filter }, enable, transactionneeded);
        }

        // Alle Filter ein-bzw. ausblenden
        public static void ToggleAllFilters(Document doc, View view, bool enable, bool transactionneeded = true)
        {
            // Null arguments stop the method before ToggleFilters is reached.
            if (doc == null || view == null)
                return;

            // DefaultFilter is excluded, so this toggles the other five filters and never the
            // default one.
            var filterNamesList = filterNames.Keys.Where(f => f != Filter.DefaultFilter).ToList();

            ToggleFilters(doc, view, filterNamesList, enable, transactionneeded);
        }


        /// <summary>
        /// Resolves each filter by name, then changes the enabled state either in the view
        /// template, if it controls filters, or in the view itself. When transactionneeded is
        /// false, the caller must already have a transaction open.
        /// </summary>
        private static void ToggleFilters(Document doc, View view, List<Filter> filters, bool enable, bool transactionneeded = true)
        {
            Logger.Write($"Starte ToggleFilters mit 'enable = {enable}'", LogLevel.Debug);

            if (doc == null || view == null || filters == null || filters.Count == 0)
            {
                Logger.Write("Ungültige Eingabeparameter. Methode wird beendet.", LogLevel.Warning);
                return;
            }

            string transactionAction = enable ? "Enable" : "Disable";
            string filterWord = filters.Count == 1 ? "Filter" : "Filters";

            List<ElementId> filterIds = new List<ElementId>();
            foreach (var filter in filters)
            {
                // Unknown or missing filters are logged and skipped; the rest are still processed.
                ElementId filterId = GetFilterElementByName(doc, filter);
                if (filterId != ElementId.InvalidElementId)
                {
                    filterIds.Add(filterId);
                }
                else
                {
                    Logger.Write($"Filter '{filter}' konnte nicht gefunden werden.", LogLevel.Warning);
                }
            }

            // If none of the names resolve, nothing is changed and no transaction is opened.
            if (filterIds.Count == 0)
            {
                Logger.Write("Keine gültigen Filter gefunden. Methode wird beendet.", LogLevel.Warning);
                return;
            }


            ElementId templateId = view.ViewTemplateId;
            if (templateId != ElementId.InvalidElementId)
            {
                View template = doc.GetElement(templateId) as View;
                // A template id pointing to a missing element falls back to editing the view
                // directly.
                if (template == null)
                {
                    Logger.Write("Ansichtsvorlage existiert nicht. Methode wird fortgesetzt.", LogLevel.Warning);
                }
                else
                {
                    // Ansichtsvorlage-Filter ändern
                    Logger.Write("Ansichtsvorlage erkannt: " + template.Name, LogLevel.Debug);

                    IList<ElementId> templateParams = template.GetTemplateParameterIds();
                    // VIEW_FILTERS in the template's controlled parameters means the view's own
                    // filter settings are overridden by the template, so only edits to the
                    // template take effect.
                    bool filtersControlled = templateParams.Contains(new ElementId(BuiltInParameter.VIEW_FILTERS));

                    if (filtersControlled)
                    {
                        Logger.Write("Ansichtsvorlage steuert Filter. Filter werden in der Vorlage geändert...", LogLevel.Debug);

                        // The Transaction object is always created, but it is started, committed
                        // and rolled back only when transactionneeded is true.
                        using (Transaction t = new Transaction(doc, $"SOLRONIX - {transactionAction} {filterWord} in Template"))
                        {
                            if (transactionneeded)
                                t.Start();

                            try
                            {
                                foreach (var filterId in filterIds)
                                {
                                    // Only filters already attached to the template are changed;
                                    // the others are skipped without a log entry.
                                    if (template.GetFilters().Contains(filterId))
                                    {
                                        template.SetIsFilterEnabled(filterId, enable);
                                        Logger.Write($"Filter '{filterId}' in Vorlage auf '{enable}' gesetzt.", LogLevel.Debug);
                                    }
                                }

                                if (transactionneeded)
                                    t.Commit();
                            }
                            catch (Exception ex)
                            {
                                if (transactionneeded)
                                    t.RollBack();
                                Logger.Write(ex, LogLevel.Error);
                            }
                        }

                        // Returns even when none of the filters were attached to the template, so
                        // the view-level path below is not tried.
                        return;
                    }
                }
            }

            // Ansicht-Filter ändern (falls keine Vorlage oder Vorlage steuert Filter nicht)
            Logger.Write("Filter werden direkt in der Ansicht geändert.", LogLevel.Debug);
            using (Transaction t = new Transaction(doc, $"{transactionAction} Filters"))
            {
                if (transactionneeded)
                    t.Start();

                try
                {
                    foreach (var filterId in filterIds)
                    {
                        // Like the template path, this only changes filters already attached to
                        // the view.
                        if (view.GetFilters().Contains(filterId))
                        {
                            view.SetIsFilterEnabled(filterId, enable);
                            Logger.Write($"Filter '{filterId}' in Ansicht auf '{enable}' gesetzt.", LogLevel.Debug);
                        }
                    }

                    if (transactionneeded)
                        t.Commit();

                    Logger.Write("Transaktion für Ansicht erfolgreich abgeschlossen.", LogLevel.Debug);
                }
                catch (Exception ex)
                {
                    if (transactionneeded)
                        t.RollBack();
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        // Überschreibungen und Filter anzeigen oder erstellen, falls nicht vorhanden
        private static void AddOrCreateFilterByName(Document doc, View view, Filter filter)
        {
            // Existing filters are attached if needed and always get their overrides written
            // again, which resets any manual graphic changes. Missing filters are created only for
            // DefaultFilter, SelectedFilter and SplitPointFilter.
            Logger.Write($"Starte Verarbeitung für Filter: {filter}", LogLevel.Debug);

            // Filter nach Namen suchen
            ElementId filterId = GetFilterElementByName(doc, filter);

            if (filterId != ElementId.InvalidElementId)
            {
                // Filter existiert bereits
                if (!view.GetFilters().Contains(filterId))
                {
                    Logger.Write($"Filter '{filter}' wird zur Ansicht hinzugefügt.", LogLevel.Debug);
                    view.AddFilter(filterId);
                }

                // Runs even when the filter was already attached, so calling this again resets its
                // overrides to the values from GetOGS.
                view.SetFilterOverrides(filterId, GetOGS(filter, doc));
                Logger.Write($"Überschreibungen für Filter '{filter}' gesetzt.", LogLevel.Debug);
            }
            else
            {
                Logger.Write($"Filter '{filter}' existiert nicht. Erstelle neuen Filter...", LogLevel.Info);
                ElementId newFilterId = ElementId.InvalidElementId;
                try
                {
                    // Filter je nach Typ erstellen
                    if (filter == Filter.DefaultFilter)
                    {
                        newFilterId = CreateDefaultFilter(doc);
                    }
                    else if (filter == Filter.SelectedFilter)
                    {
                        // invert is passed as true for SelectedFilter, so its rule compares
                        // against 1.
                        newFilterId = CreateYESNOFilter(doc, filter, filter == Filter.SelectedFilter);
                    }
                    else if (filter == Filter.SplitPointFilter)
                    {
                        newFilterId = CreateSplitPointFilter(doc);
                    }

                    // The check-colour filters have no creation branch, so for them newFilterId
                    // stays invalid and the error message below is logged.
                    if (newFilterId != ElementId.InvalidElementId)
                    {
                        view.AddFilter(newFilterId);
                        view.SetFilterOverrides(newFilterId, GetOGS(filter, doc));

                        Logger.Write($"Neuer Filter '{filter}' erstellt und zur Ansicht hinzugefügt.", LogLevel.Debug);
                    }
                    else
                    {
                        Logger.Write($"Filter '{filter}' konnte nicht erstellt werden.", LogLevel.Error);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(e, LogLevel.Error);
                }
            }
        }


        // Graphische Überschreibungen festlegen, basierend auf dem Namen des Filters
        private static OverrideGraphicSettings GetOGS(Filter filter, Document doc)
        {
            // Without a document, or without a solid fill pattern, the returned settings are empty
            // and override nothing.
            OverrideGraphicSettings overrideSettings = new OverrideGraphicSettings();

            if (doc == null)
            {
                return overrideSettings; // Rückgabe leerer Überschreibung als Standard
            }

            // Finde ein passendes FillPatternElement (z. B. Solid Fill)
            FillPatternElement solidFillPattern = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(x => x.GetFillPattern().IsSolidFill);

            if (solidFillPattern == null)
            {
                return overrideSettings; // Rückgabe leerer Überschreibung, falls kein FillPattern gefunden wird
            }

            // Uses the first solid fill the collector yields; its id is the foreground pattern for
            // every filter below.
            ElementId solidfillpattern = solidFillPattern.Id;

            // Allgemeine Überschreibung: Volumenfüllung und Linienstärke
            overrideSettings.SetSurfaceForegroundPatternId(solidfillpattern);
            // Line weight 1 applies to every filter. Each branch below then adds only its colours
            // and returns.
            overrideSettings.SetProjectionLineWeight(1);

            // Filterüberschreibung: ausgewählt (hellgraue Linien, weiße Füllung, transparent)
            if (filter == Filter.SelectedFilter)
            {
                // The selected style uses light grey lines (230,230,230), a white fill and 85
                // percent transparency, the same values VisualizeSelectedElements uses for
                // elements it pushes into the background.
                overrideSettings.SetProjectionLineColor(new Color((byte)230, (byte)230, (byte)230));
                overrideSettings.SetSurfaceForegroundPatternColor(new Color(255, 255, 255));
                overrideSettings.SetSurfaceTransparency(85);
                return overrideSettings;
            }

            // Filterüberschreibung: Standard (schwarze Linien, weiße Füllung)
            if (filter == Filter.DefaultFilter)
            {
                overrideSettings.SetProjectionLineColor(new Color((byte)0, (byte)0, (byte)0));
                overrideSettings.SetSurfaceForegroundPatternColor(new Color(255, 255, 255));
                return overrideSettings;
            }

            // Filterüberschreibung: Fehler (rote Farbe)
            if (filter == Filter.CheckRedFilter)
            {
                // The red, yellow and green fills match the colours GetColorFor returns for Error,
                // Warning and Okay.
                overrideSettings.SetSurfaceForegroundPatternColor(new Color((byte)255, (byte)128, (byte)128));
                return overrideSettings;
            }

            // Filterüberschreibung: Warnungen (gelbe Farbe)
            if (filter == Filter.CheckYellowFilter)
            {
                overrideSettings.SetSurfaceForegroundPatternColor(new Color((byte)255, (byte)255, (byte)128));
                return overrideSettings;
            }

            // Filterüberschreibung: Okay (grüne Farbe)
            if (filter == Filter.CheckGreenFilter)
            {
                overrideSettings.SetSurfaceForegroundPatternColor(new Color((byte)128, (byte)255, (byte)128));
                return overrideSettings;
            }

            // Filterüberschreibung: Split-Point (cyan)
            if (filter == Filter.SplitPointFilter)
            {
                overrideSettings.SetSurfaceForegroundPatternColor(new Color((byte)0, (byte)255, (byte)255));
                return overrideSettings;
            }

            // Reached by no enum value at present, and returns the shared solid fill and line
            // weight without a colour.
            return overrideSettings;
        }

        // Erstellt einen Filter mit grauer sowie weißer Hervorhebung.
        // Der Parameter Invert legt fest, ob die vorhandenen Werte invertiert dargestellt, die ausgewählten also grau und nicht ausgewählte weiß.
        private static ElementId CreateYESNOFilter(Document doc, Filter filter, bool invert)
        {
            try
            {
                // Only filters listed in filterGuids have a parameter to test.
                if (!filterGuids.ContainsKey(filter))
                    return ElementId.InvalidElementId;

                // The shared parameter must already exist in the document; otherwise no filter is
                // created and InvalidElementId is returned.
                ElementId parameterId = ParameterHelper.GetSharedParameterElementFromGuid(doc, filterGuids[filter].Item1)?.Id;
                if (parameterId == null)
                {
                    Logger.Write($"Parameter mit GUID {filterGuids[filter]} wurde nicht gefunden.", LogLevel.Error);
                    return ElementId.InvalidElementId;
                }

                int valueToCompare = invert ? 1 : 0;
                // rule1 matches elements whose flag differs from valueToCompare, and rule2 matches
                // elements that have the flag set at all.
                FilterRule rule1 = ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, valueToCompare);
                FilterRule rule2 = ParameterFilterRuleFactory.CreateHasValueParameterRule(parameterId);
                List<FilterRule> rules = new List<FilterRule> { rule1, rule2 };

                if (filter == Filter.SelectedFilter)
                {
                    // For SelectedFilter only the not-equals rule remains. Traced through
                    // SetSelectedElements, which writes 1 for selected elements and 0 for the
                    // rest, the filter matches the unselected elements, and GetOGS greys those
                    // out.
                    rules.Remove(rule2);
                }

                // Several rules in one ElementParameterFilter must all pass for an element to
                // match.
                ElementParameterFilter elementParameterFilter = new ElementParameterFilter(rules);

                // Limited to the five categories in ElementCategories. Creation throws if a filter
                // with this name already exists; the catch turns that into InvalidElementId.
                ParameterFilterElement filterElement = ParameterFilterElement.Create(
                    doc,
                    filterNames[filter],
                    ElementCategories);

                filterElement.SetElementFilter(elementParameterFilter);

                Logger.Write("Filter '" + filterNames[filter] + "' erfolgreich erstellt.", LogLevel.Debug);

                return filterElement.Id;
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Error);
                return ElementId.InvalidElementId;
            }
        }

        // Erstellt einen Filter für Rohrformteile mit dem Typnamen "SPLIT-POINT".
        private static ElementId CreateSplitPointFilter(Document doc)
        {
            try
            {
                // SYMBOL_NAME_PARAM is the type name, so the filter matches pipe fittings whose
                // type is named SPLIT-POINT.
                BuiltInParameter targetParameter = BuiltInParameter.SYMBOL_NAME_PARAM;

                // Pipe fittings only, unlike the five categories used by the other filters.
                List<ElementId> categories = new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_PipeFitting)
                };

                FilterRule equalsRule = ParameterFilterRuleFactory.CreateEqualsRule(
                    new ElementId(targetParameter),
                    "SPLIT-POINT");

                ElementParameterFilter elementParamFilter = new ElementParameterFilter(equalsRule);

                ParameterFilterElement filterElement = ParameterFilterElement.Create(
                    doc,
                    filterNames[Filter.SplitPointFilter],
                    categories);

                filterElement.SetElementFilter(elementParamFilter);

                Logger.Write("Filter '" + filterNames[Filter.SplitPointFilter] + "' erfolgreich erstellt.", LogLevel.Debug);

                return filterElement.Id;
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Error);
                return ElementId.InvalidElementId;
            }
        }


        // Erstellt einen Filter, der keine Parameter prüft
        private static ElementId CreateDefaultFilter(Document doc)
        {
            try
            {

                // No element filter is set, so this filter is defined only by the five categories
                // and matches every element in them.
                ParameterFilterElement filterElement = ParameterFilterElement.Create(
            doc,
            filterNames[Filter.DefaultFilter],
            ElementCategories);

                Logger.Write("Filter '" + filterNames[Filter.DefaultFilter] + "' erfolgreich erstellt.", LogLevel.Debug);

                return filterElement.Id;
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Error);
                return ElementId.InvalidElementId;
            }
        }

        #region Methoden zur Visualisierung

        /// <summary>
        /// Brings the document's record of visible, highlighted and hidden elements up to date with
        /// the view, then writes overrides only for the elements whose state changes. The records
        /// are kept per document, so a different view of the same document is compared against the
        /// state left by the previous view.
        /// </summary>
        public static void VisualizeSelectedElements(
        Document doc,
        View view,
        IList<Element> elements
    )
        {
            // 1) WorkingView/Dok-Info nur einmal holen
            string docKey = GetDocKey(doc);
            if (string.IsNullOrEmpty(docKey))
                return;

            // The document needs a DocInfos entry, which only IsCurrentViewWorkingView creates;
            // without it nothing happens.
            if (!DocInfos.TryGetValue(docKey, out var docInfo) || docInfo == null)
                return;

            // 2) Single-Pass-Filter vornehmen: nur Elemente, die tatsächlich in der View existieren
            var sourceViewElements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds();

            // Together with the union below, this sets VisibleElements to exactly the view's
            // current elements. Example: stored {A,B,C} and view {B,C,D} give {B,C} after the
            // intersection and {B,C,D} after adding D.
            docInfo.VisibleElements.IntersectWith(sourceViewElements);

            // 3) VisibleElements um neu in der View vorhandene Elemente erweitern
            var newToVisible = sourceViewElements.Except(docInfo.VisibleElements).ToList();
            docInfo.VisibleElements.UnionWith(newToVisible);

            // Wenn keine Elemente ausgewählt sind, alle sichtbaren Elemente hervorheben
            HashSet<ElementId> desiredHighlight;
            // A null or empty selection highlights every visible element, which clears the greyed
            // state from all of them.
            if (elements == null || elements.Count == 0)
            {
                desiredHighlight = new HashSet<ElementId>(docInfo.VisibleElements);
            }
            else
            {
                // Berechne die Schnittmenge direkt
                desiredHighlight = new HashSet<ElementId>(
                    elements.Select(e => e.Id).Intersect(docInfo.VisibleElements)
                );
            }

            // desiredHidden sind nun Elemente, die als sichtbar registriert sind, aber nicht hervorgehoben werden sollen
            var desiredHidden = docInfo.VisibleElements.Except(desiredHighlight).ToHashSet();

            // 4) Nur Änderung überschreiben: 
            //    toReset = jetzt hervorzuheben, bisher nicht hervorgehoben
            //    toHide  = jetzt zu verstecken, bisher nicht versteckt
            var toReset = desiredHighlight.Except(docInfo.HighlightedElements).ToList();
            // Only elements that move into a state they were not in before get new overrides. An
            // element that was hidden and stays hidden is skipped, while an element moving from
            // hidden to highlighted appears in toReset.
            var toHide = desiredHidden.Except(docInfo.HiddenElements).ToList();

            // 5) Visuelle Änderungen nur für die Differenz
            if (toReset.Count == 0 && toHide.Count == 0)
                return; // nichts zu tun

            // Farb-Konstanten
            var clearColor = Color.InvalidColorValue;
            // clearColor, the invalid colour value, removes the line colour override. The grey and
            // the 85 percent transparency used below match the SelectedFilter style.
            var hideColor = new Color(230, 230, 230);

            using (var t = new Transaction(doc, "SOLRONIX – Update Selected Elements"))
            {
                t.Start();

                // 5a) Zurück auf klare Overrides
                foreach (var id in toReset)
                {
                    // Existing overrides are read first and only transparency and line colour are
                    // changed, so fill colours from VisualizeParsingResultsToElements are kept.
                    var og = view.GetElementOverrides(id);
                    og.SetSurfaceTransparency(0);
                    og.SetProjectionLineColor(clearColor);
                    view.SetElementOverrides(id, og);
                }

                // 5b) Elemente ausblenden in der Ansicht
                foreach (var id in toHide)
                {
                    var og = view.GetElementOverrides(id);
                    og.SetSurfaceTransparency(85);
                    og.SetProjectionLineColor(hideColor);
                    view.SetElementOverrides(id, og);
                }

                t.Commit();
            }

            // 6) Docs-Info nachziehen (Single Source of Truth)
            docInfo.HighlightedElements.Clear();
            foreach (var id in desiredHighlight)
                docInfo.HighlightedElements.Add(id);

            docInfo.HiddenElements.Clear();
            foreach (var id in desiredHidden)
                docInfo.HiddenElements.Add(id);

            Logger.Write($"{desiredHighlight.Count} hervorgehoben, {desiredHidden.Count} versteckt",
                        LogLevel.Debug);
        }

        /// <summary>
        /// Colours each result's element in the cached working view according to its
        /// ParsingErrorType. No transaction is opened here, so the caller must have one open.
        /// </summary>
        public static void VisualizeParsingResultsToElements(
            Document doc,
            List<ParsingResult> parsingResults)
        {
            // 1) Hole den DocKey und finde DocInfo
            string docKey = GetDocKey(doc);
            if (string.IsNullOrEmpty(docKey))
                return;

            if (!DocInfos.TryGetValue(docKey, out var docInfo) || docInfo == null)
                return;

            // 2) Hole die WorkingView anhand ihrer Element-ID
            var view = doc.GetElement(docInfo.WorkingViewId) as View;
            // Without a cached working view (IsCurrentViewWorkingView has not yet matched one)
            // nothing is coloured.
            if (view == null)
                return;

            // parsingResults must not be null, because its Count is read before the try block.
            Logger.Write($"Verarbeite {parsingResults.Count} Ergebnisse in View {view.Id}...", LogLevel.Debug);
            int count = 0;

            try
            {
                // 3) Elemente in der View nach ihrem Status einfärben
                foreach (var res in parsingResults)
                {
                    // Sicherheit: Element darf nicht null sein
                    if (res.Element == null)
                    {
                        continue;
                    }

                    var eid = res.Element.Id;
                    var og = view.GetElementOverrides(eid);

                    // Füllmuster prüfen und ggf. anpassen
                    var patternId = og.SurfaceForegroundPatternId;
                    // The foreground pattern is taken from the document info, not from GetOGS.
                    if (patternId != docInfo.SurfaceForegroundPatternId)
                    {
                        og.SetSurfaceForegroundPatternId(docInfo.SurfaceForegroundPatternId);
                    }

                    // Farbe prüfen und setzen
                    var currentColor = og.SurfaceForegroundPatternColor;
                    var wantedColor = GetColorFor(res.Type);

                    // Elements listed in DeviatingElements are always blue, whatever their parsing
                    // type.
                    if (docInfo.DeviatingElements.Contains(res.Element.Id))
                    {
                        wantedColor = new Color(0, 0, 255); // blaue Farbe für abweichende Elemente
                    }

                    og.SetSurfaceForegroundPatternColor(wantedColor);

                    view.SetElementOverrides(eid, og);
                    count++;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, and count shows how many elements were coloured
                // before it happened.
                Logger.Write(ex, LogLevel.Error);
            }
            Logger.Write($"{count}/{parsingResults.Count} ogs geändert", LogLevel.Debug);
        }

        // Hilfsmethode für Farbmapping
        private static Color GetColorFor(ParsingErrorType type) => type switch
        {
            ParsingErrorType.Error => new Color(255, 128, 128),
            ParsingErrorType.Warning => new Color(255, 255, 128),
            ParsingErrorType.Okay => new Color(128, 255, 128),
            _ => new Color(255, 255, 255)
        };
        #endregion

        #region Methoden zur Anzeige anderer Elemente
        /// <summary>
        /// Builds a TaskDialog configured by errorType. The title, the instruction, the button text
        /// and the footer text all pass through i18n.GetString. The command link is reported to the
        /// caller as Retry.
        /// </summary>
        public static TaskDialogResult CreateTaskDialogWithResult(
            ParsingErrorType errorType,
            string? title = null,
            string? mainInstruction = null,
            bool activateFooter = false,
            string footerText = "Mehr Infos hier",
            string footerUrl = "https://vendor.example/kontakt/")
        {
            try
            {
                // Lokalisierte CommandLink-Texte
                string btnText = i18n.GetString("WeiterButton");
                // Übersetze ggf Titel und Hauptbeschreibung
                if (title != null)
                    title = i18n.GetString(title);


                // The placeholder title is replaced by the switch for the three known types; any
                // other type keeps it and gets no icon or buttons.
                TaskDialog taskDialog = new TaskDialog(title ?? "Title");

                // Square brackets are removed from the translated instruction text.
                if (mainInstruction != null)
                    taskDialog.MainInstruction = i18n.GetString(mainInstruction).
                        Replace("[", "").Replace("]", "");

                // Konfiguration des TaskDialogs je nach ErrorType
                switch (errorType)
                {
                    // An error offers only Cancel, so the user cannot continue from this dialog.
                    case ParsingErrorType.Error:
                        if (title == null)
                            taskDialog.Title = i18n.GetString("Default_Title_Error");

                        if (mainInstruction == null)
                            taskDialog.MainInstruction = i18n.GetString("Default_Instruction_Error");

                        taskDialog.MainIcon = TaskDialogIcon.TaskDialogIconError;
                        taskDialog.CommonButtons = TaskDialogCommonButtons.Cancel;
                        break;

                    // A warning offers both the continue command link and Cancel.
                    case ParsingErrorType.Warning:
                        if (title == null)
                            taskDialog.Title = i18n.GetString("Default_Title_Warning");

                        if (mainInstruction == null)
                            taskDialog.MainInstruction = i18n.GetString("Default_Instruction_Warning");

                        taskDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                        taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, btnText);
                        taskDialog.CommonButtons = TaskDialogCommonButtons.Cancel;
                        break;

                    // Okay offers only the command link, with no common buttons.
                    case ParsingErrorType.Okay:
                        if (title == null)
                            taskDialog.Title = i18n.GetString("Default_Title_Okay");

                        if (mainInstruction == null)
                            taskDialog.MainInstruction = i18n.GetString("Default_Instruction_Okay");

                        taskDialog.MainIcon = TaskDialogIcon.TaskDialogIconInformation;
                        taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, btnText);
                        break;
                }

                // Footer (Link) anzeigen, falls aktiviert
                if (activateFooter && !String.IsNullOrEmpty(footerUrl))
                {
                    // Shown only when activateFooter is true and a URL is given; the footer text
                    // is translated first.
                    taskDialog.FooterText = $"<a href=\"{footerUrl}\">{i18n.GetString(footerText)}</a>";
                }

                // Dialog anzeigen
                TaskDialogResult result = taskDialog.Show();

                // CommandLink1-Ergebnis abfangen
                if (result == TaskDialogResult.CommandLink1)
                {
                    Logger.Write("Benutzer hat 'Weiter' gedrückt.", LogLevel.Info);
                    // Callers test for Retry, not CommandLink1, to see that the user chose to
                    // continue.
                    return TaskDialogResult.Retry;
                }

                Logger.Write($"TaskDialog mit Ergebnis angezeigt: {title} - {mainInstruction}. Antwort: {result}", LogLevel.Info);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                // Any failure while building or showing the dialog gives None.
                return TaskDialogResult.None;
            }
        }
        #endregion

        #endregion
        /// <summary>
        /// Every value has a name in filterNames, but only Selected and the three check filters
        /// have a parameter in filterGuids.
        /// </summary>
        public enum Filter
        {
            DefaultFilter,
            /// <summary>
            /// Matches elements whose selection flag is not 1, and greys them out.
            /// </summary>
            SelectedFilter,
            CheckGreenFilter,
            CheckYellowFilter,
            CheckRedFilter,
            /// <summary>
            /// Matches pipe fittings of type SPLIT-POINT and colours them cyan.
            /// </summary>
            SplitPointFilter
        }
    }
}
