/*
 * Turns a list of Revit piping elements into the text of a PCF piping component file and writes it
 * to disk. BuildPCF runs one export. It resets the static state, builds each element's component
 * block through ComponentTypeSwitch and the Build_ helpers, and reports results in the model and
 * in dialogs. It then joins header, pipeline reference, open ends, components, connection elements
 * and materials in that order. All state lives in static fields, so exports must not overlap.
 * Every coordinate passes through FormatPoint, which snaps nearby points together, can move them
 * into shared coordinates and prints millimetres.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.ElementEditorFolder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.UI;
using static SOLRONIX.ElementEditorFolder.ConfigurationManager;
using ComponentType = SOLRONIX.ElementEditorFolder.ConfigurationManager.ComponentType;
using Application = System.Windows.Application;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace SOLRONIX
{
    /// <summary>
    /// Static, so every buffer and collection below is shared by all callers. The public helpers
    /// FormatPoint and CheckForSimilarPoint read and grow the same point list that an export uses.
    /// </summary>
    public static class PCF_Builder
    {
        // Felder
        private static Document doc = null;

        /// <summary>
        /// Elements of the current export. Build_Equipment scans the connectors of these elements
        /// to decide which equipment connectors are joined to exported parts.
        /// </summary>
        private static List<Element> _allElements = new List<Element>();


        // XYZ-Liste für Punkte
        private static readonly double _xyzTolerance = Globals.XYZTolerance;

        /// <summary>
        /// Every point printed during this export, in first-seen order. CheckForSimilarPoint
        /// compares new points against this list using _xyzTolerance, a distance measured in Revit
        /// internal units. ClearAll empties the list.
        /// </summary>
        private static readonly List<XYZ> _xyzList = new List<XYZ>();

        // Material-Dictionary: eindeutiger Key; Value: Beschreibung
        public static Dictionary<string, string> MaterialInformations = new Dictionary<string, string>();

        /// <summary>
        /// Maps a connector to the connection element registered there. Keys are connector objects,
        /// but ComponentTypeSwitch keeps two keys from lying within tolerance of each other. The
        /// dictionary is filled while components are built and emitted afterwards by
        /// BuildVerbindungsElemente.
        /// </summary>
        public static Dictionary<Connector, Verbindungselement> Verbindungselemente = new Dictionary<Connector, Verbindungselement>();

        /// <summary>
        /// Origins of connectors that already got a WELD record, so a joint shared by two exported
        /// parts is welded once.
        /// </summary>
        private static HashSet<XYZ> welds = new HashSet<XYZ>();

        /// <summary>
        /// Set by BuildPipelineReference only when the spool values contain a reference template;
        /// ClearAll does not reset it.
        /// </summary>
        private static string _currentPipelineReferenceName = string.Empty;

        /// <summary>
        /// One buffer per file section. BuildPCF joins them as header, pipeline reference,
        /// connection information, components, connection elements, then materials.
        /// </summary>
        private static StringBuilder _builderHeader = new StringBuilder();
        private static StringBuilder _builderPipelineReference = new StringBuilder();
        private static StringBuilder _builderConnectionInformation = new StringBuilder();
        private static StringBuilder _builderComponents = new StringBuilder();
        private static StringBuilder _builderMaterials = new StringBuilder();
        private static StringBuilder _builderVerbindungselement = new StringBuilder();

        // Aktuelle Transformation von internen Revit-Koordinaten in Projekt-Shared-Koordinaten
        private static Transform _internalToShared = null;

        /// <summary>
        /// Without a path (null) and without the dialog, this only builds and reports, then returns
        /// Okay. Otherwise it returns Okay only when the file was written. With showFileDialog and
        /// no path, an Error result skips the dialog, so the call ends with Error. An explicit path
        /// is written even when some elements failed. The list must be non-empty, and its first
        /// element must belong to a document.
        /// </summary>
        public static ParsingErrorType BuildPCF(List<Element> elements, string path = null, bool showFileDialog = false)
        {
            // Stored before the checks, so BuildComponents and Build_Equipment see this run's
            // list.
            _allElements = elements;

            if (elements == null || elements.Count == 0)
                return ParsingErrorType.Error;

            // All elements are assumed to live in the document of the first one.
            doc = elements.FirstOrDefault().Document;
            if (doc == null)
                return ParsingErrorType.Error;

            // Must come before building; otherwise material codes, weld points and snapped points
            // from an earlier run would carry into this file.
            ClearAll();

            // ---------------------------------------------------------
            // Internal -> (Project Shared) : ActiveProjectLocation.GetTotalTransform().Inverse in Feet
            // ---------------------------------------------------------
            try
            {
                var projectLoc = doc.ActiveProjectLocation;
                var projectTransform = projectLoc.GetTotalTransform();
                // The inverse of the active project location's total transform maps internal
                // coordinates to shared ones. FormatPoint applies it only when the configuration
                // asks for shared coordinates. A failure here is logged and the export goes on.
                _internalToShared = projectTransform.Inverse;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            List<ParsingResult> parsingResults = new List<ParsingResult>();

            // Fills _builderComponents, Verbindungselemente, MaterialInformations and the weld
            // list. Every section built later depends on this having run first.
            parsingResults = BuildComponents();

            // Fehler extrahieren
            List<long> failedElements = new List<long>();
            foreach (var pr in parsingResults)
            {
                if (pr.Type == ParsingErrorType.Error)
                {
                    // Failed element ids are kept as numbers, for the dialog text and for the
                    // selection further down.
                    failedElements.Add(VersionSaveRevitHelper.GetElementId(pr.Element));
                }
            }

            ParsingErrorType worstResult = ParsingResult.GetWorstResult(parsingResults);

            // Preview mode. BuildComponents has already written the results into element
            // parameters and visualized them, and Okay is returned whatever those results were.
            if (path == null && showFileDialog == false)
                return ParsingErrorType.Okay;

            if (worstResult != ParsingErrorType.Okay)
            {
                if (worstResult == ParsingErrorType.Error)
                {
                    TaskDialog td = new TaskDialog(worstResult.ToString());
                    td.MainIcon = TaskDialogIcon.TaskDialogIconError;
                    td.MainInstruction = worstResult.ToString() + " building components.";

                    // Failed ids are listed one per line under the heading.
                    string content = "Failed elements:\n\n" + string.Join(Environment.NewLine, failedElements);
                    td.MainContent = content;
                    td.CommonButtons = TaskDialogCommonButtons.Ok;
                    td.Show();

                    UIDocument uiDoc = new UIDocument(doc);
                    // Ids are rebuilt from the numbers and kept only if they still resolve in the
                    // document; the failed elements are then selected in the UI.
                    var ids = failedElements.Select(id => new ElementId(id)).Where(eid => doc.GetElement(eid) != null).ToList();

                    // Hebe die Elemente in der UI hervor
                    uiDoc.Selection.SetElementIds(ids);
                }
                else
                {
                    // Warnings show a hint to look at the ErrorMessage parameter, and the export
                    // continues.
                    WorkingView.CreateTaskDialogWithResult(
                        worstResult,
                        null,
                        worstResult.ToString() + " building components.\nCheck ErrorMessage parameter.",
                        false,
                        "Mehr Infos hier",
                        "https://vendor.example/kontakt/"
                    );
                }
            }

            // --- Komponenten zusammenbauen ---
            BuildHeader();
            // Built after BuildComponents, so FormatPoint snaps the open ends found here onto
            // points that components already printed.
            BuildPipelineReference(elements);
            BuildConnectionInformation(elements);

            // Both read collections that BuildComponents filled, which is why they come after it.
            BuildVerbindungsElemente();
            BuildMaterials();

            // Section order in the file: header, pipeline reference with title block, open ends,
            // components, connection elements, materials.
            StringBuilder wholeBuilder = new StringBuilder();
            wholeBuilder.Append(_builderHeader.ToString());
            wholeBuilder.Append(_builderPipelineReference.ToString());
            wholeBuilder.Append(_builderConnectionInformation.ToString());
            wholeBuilder.Append(_builderComponents.ToString());
            wholeBuilder.Append(_builderVerbindungselement.ToString());
            wholeBuilder.Append(_builderMaterials.ToString());

            string pcfContent = wholeBuilder.ToString();
            // Datei schreiben (einfaches Schreiben, abhängig von deinem FileManager/Logic)

            try
            {
                // The save dialog is offered only when no element failed. It starts at the last
                // export path if that file still exists.
                if (showFileDialog && worstResult != ParsingErrorType.Error)
                {
                    // --- Prüfen, ob gespeicherter Pfad existiert ---
                    if (File.Exists(Globals.LastSelectedPcfExportPath))
                    {
                        path = FileDialogHelper.SaveFile(FileDialogType.PcfFile, Globals.LastSelectedPcfExportPath);
                    }
                    else
                    {
                        path = FileDialogHelper.SaveFile(FileDialogType.PcfFile, "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}");
                    }
                }

                // A write that fails returns Error and leaves the remembered export path
                // unchanged.
                if (!string.IsNullOrEmpty(path))
                {
                    // --- Datei schreiben ---
                    if (FileManager.Instance.WriteFile(path, pcfContent, true))
                    {
                        // zuletzt verwendeter Pfad für nächstes Mal merken
                        Globals.LastSelectedPcfExportPath = path;
                        return ParsingErrorType.Okay;
                    }
                    return ParsingErrorType.Error; // Datei konnte nicht geschrieben werden
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return ParsingErrorType.Error;
            }

            if (!string.IsNullOrEmpty(path))
            {
                // --- Datei schreiben ---
                if (FileManager.Instance.WriteFile(path, pcfContent, true))
                {
                    // zuletzt verwendeter Pfad für nächstes Mal merken
                    Globals.LastSelectedPcfExportPath = path;
                    return ParsingErrorType.Okay;
                }
            }

            return ParsingErrorType.Error; // keine Datei geschrieben (Dialog abgebrochen oder wegen Fehlern übersprungen)
        }

        // Hier wird alles auf Anfang zurückgesetzt
        private static void ClearAll()
        {
            // Empties every section buffer and every per-run collection. The document, the
            // transform and the pipeline reference name are not reset here.
            _builderHeader.Clear();
            _builderPipelineReference.Clear();
            _builderConnectionInformation.Clear();
            _builderComponents.Clear();
            _builderMaterials.Clear();
            _builderVerbindungselement.Clear();

            _xyzList.Clear();
            MaterialInformations.Clear();

            Verbindungselemente.Clear();
            welds.Clear();
        }

        #region HEADER / PIPELINEREFERENCE / CONNECTIONINFORMATION
        /// <summary>
        /// Fixed header. Bores, coordinates and bolt sizes are declared in millimetres and weights
        /// in kilograms, which matches FormatPoint's conversion from feet to mm.
        /// </summary>
        private static void BuildHeader()
        {
            // Header (erfordert keine Übergabe von Elementen)
            _builderHeader.AppendLine("ISOGEN-FILES         ISOGEN.FLS");
            _builderHeader.AppendLine("UNITS-BORE           MM");
            _builderHeader.AppendLine("UNITS-CO-ORDS        MM");
            _builderHeader.AppendLine("UNITS-WEIGHT         KGS");
            _builderHeader.AppendLine("UNITS-BOLT-DIA       MM");
            _builderHeader.AppendLine("UNITS-BOLT-LENGTH    MM");
        }

        /// <summary>
        /// Writes PIPELINE-REFERENCE and the attribute lines under it, taken from the spool values
        /// of the piping system on the first element's connectors. Nothing is written if that
        /// element is neither a curve nor a family instance, or if it has no piping system. The
        /// same holds if the spool values are empty or lack PIPELINE-REFERENCE.
        /// </summary>
        private static void BuildPipelineReference(List<Element> elements)
        {
            Element test = elements.First();
            PipingSystem p = null;

            if (test is MEPCurve m)
            {
                // The first connector whose system is a PipingSystem decides which system is used.
                p = m.ConnectorManager.Connectors.Cast<Connector>().Select(conn => conn.MEPSystem).OfType<PipingSystem>().FirstOrDefault();
            }
            else if (test is FamilyInstance f)
            {
                p = f.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Select(conn => conn.MEPSystem).OfType<PipingSystem>().FirstOrDefault();
            }
            if (p != null)
            {
                var parameters = SpoolEditorUtils.LoadSpoolValues(p);
                var parDict = new Dictionary<string, string>();
                foreach (var par in parameters)
                {
                    // Parameter names become dictionary keys, so each name must appear once in the
                    // spool values; Add throws on a repeat.
                    parDict.Add(par.Parameter, par.Value);
                }
                if (parDict.Count == 0) return;

                // === NEU: Platzhalter + häufigster Wert ===
                if (!parDict.TryGetValue("PIPELINE-REFERENCE", out string reference)) return;

                // The stored value is a template. It is resolved once per element, and the most
                // frequent non-blank result wins; for example, results L-1, L-1 and L-2 give L-1.
                // If no result is non-blank, bestReference is null and the line ends after the
                // keyword.
                string bestReference = elements
                    .Select(e => ParameterHelper.GetParameterValueWithResolvedPlaceholders(e, reference))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .GroupBy(s => s)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault()?.Key;

                _builderPipelineReference.AppendLine($"PIPELINE-REFERENCE   {bestReference}");
                parDict.Remove("PIPELINE-REFERENCE");
                _currentPipelineReferenceName = bestReference;

                // Title Block Werte aus config zuerst einfügen
                if (ConfigManager.Iso.TitleBlockItems != null && ConfigManager.Iso.TitleBlockItems.Any())
                {
                    // Title block items from the configuration are written first, then the
                    // remaining spool values.
                    foreach (var titleblockItem in ConfigManager.Iso.TitleBlockItems)
                    {
                        _builderPipelineReference.AppendLine($"    {titleblockItem.Key}   {titleblockItem.Value}");
                    }
                }

                // Rest des Dictionaries einfügen
                foreach (var pair in parDict)
                {
                    // Empty values and keys beginning with four dashes are left out.
                    if (!string.IsNullOrEmpty(pair.Value) && !pair.Key.StartsWith("----"))
                        _builderPipelineReference.AppendLine($"    {pair.Key}  {pair.Value}");
                }
            }
        }


        /// <summary>
        /// Writes END-POSITION-OPEN for every End connector of the exported elements that reports
        /// itself as unconnected. Connectors whose IsConnected call throws are skipped. An end
        /// joined to an element outside the export is connected, so it is not listed as open.
        /// </summary>
        private static void BuildConnectionInformation(List<Element> elements)
        {
            List<Connector> connectors = new List<Connector>();

            foreach (var e in elements)
            {
                // Only End connectors are checked; curve and other connector types are ignored.
                var t = GetConnectorSet(e)?.Cast<Connector>().Where(conn => conn.ConnectorType == ConnectorType.End).ToList();
                if (t == null)
                    continue;

                // Alle offenen Connectoren sammeln
                foreach (Connector conn in t)
                {
                    try
                    {
                        if (!conn.IsConnected)
                        {
                            connectors.Add(conn);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            foreach (var cons in connectors)
            {
                _builderConnectionInformation.AppendLine("END-POSITION-OPEN");
                _builderConnectionInformation.AppendLine(FormatPoint(cons, PointType.CO_ORDS));
            }
        }
        #endregion

        #region Verbindungselemente
        /// <summary>
        /// Each registered connection element renders its own PCF block for the connector where it
        /// was registered.
        /// </summary>
        private static void BuildVerbindungsElemente()
        {
            foreach (var item in Verbindungselemente)
            {
                _builderVerbindungselement.Append(item.Value.BuildPCF(item.Key));
            }
        }
        #endregion

        #region COMPONENTS
        // Komponenten Aufbau
        private static List<ParsingResult> BuildComponents()
        {
            // Builds each element's block in list order. It then writes the results back to the
            // elements and visualizes them inside one transaction. A failure there is logged and
            // rolled back, but the results are still returned.
            List<ParsingResult> parsingResults = new();

            foreach (var element in _allElements)
            {
                // Wird nur extra erstellt um Return-Values auf einmal abzuarbeiten zu können.
                parsingResults.AddRange(ComponentTypeSwitch(element));
            }

            ParameterHelper.WriteParsingResultsToElements(parsingResults);

            Transaction tShowResult = new Transaction(doc, "Visualize Parsing Results");
            try
            {
                tShowResult.Start();
                WorkingView.VisualizeParsingResultsToElements(doc, parsingResults);
                tShowResult.Commit();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                // Rolls back only if the transaction actually started, since a failure inside
                // Start leaves nothing to undo.
                if(tShowResult.GetStatus() == TransactionStatus.Started)
                    tShowResult.RollBack();
            }

            return parsingResults;
        }

        /// <summary>
        /// Builds one element's component block in a local buffer and appends it to
        /// _builderComponents only when no Error came up, so a failed element leaves no partial
        /// record. Each handled element returns at least one result, an Okay placeholder if no step
        /// reported anything. Early returns for missing values, an unknown type or a missing SKEY
        /// replace any results collected so far.
        /// </summary>
        private static List<ParsingResult> ComponentTypeSwitch(Element element)
        {
            var sb = new StringBuilder();
            List<ParsingResult> parsingResults = new List<ParsingResult>();

            try
            {
                // Flexible Rohre ausschließen
                var category = element.Category;
                if (category != null)
                {
                    // Starts at -1, so a category id that cannot be cast falls through as no
                    // match.
                    var bic = (BuiltInCategory)(-1L);
                    try { bic = (BuiltInCategory)category.Id.Value; } catch { }
                    if (bic == BuiltInCategory.OST_FlexPipeCurves)
                        return parsingResults;
                }

                // SPLIT-POINT: statt einer Komponente wird ein ISO-SPLIT-POINT auf der Koordinate geschrieben.
                if (element is FamilyInstance fiSplitCheck && fiSplitCheck.Symbol.Name == "SPLIT-POINT")
                {
                    // Split points skip parsing entirely and return an empty result list.
                    BuildSplitPoint(element, sb);
                    _builderComponents.Append(sb);
                    return parsingResults;
                }

                // Parsen und parameterWerten übergeben
                var elementValues = ParameterHelper.ParseElementValuesToDictionary(element);
                // Null means the values could not be parsed; the element is reported as Error and
                // gets no block.
                if (elementValues == null)
                {
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, "Could not read ElementValues.") };
                }

                var resolvedElementValues = new Dictionary<string, string>();
                foreach (var item in elementValues)
                {
                    // Every value goes through placeholder resolution, so later steps see final
                    // strings.
                    resolvedElementValues.Add(item.Key, ParameterHelper.GetParameterValueWithResolvedPlaceholders(element, item.Value));
                }

                ComponentType componentType = null;

                // The type must match a configured ComponentTypes entry by exact name. A missing
                // key and an unknown name are both Errors.
                if (!resolvedElementValues.TryGetValue("COMPONENTTYPE", out string componentTypeString) ||
                    (componentType = ComponentTypes.FirstOrDefault(x => x.Name == componentTypeString)) == null)
                {
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_ComponentType")) };
                }

                resolvedElementValues.Remove("COMPONENTTYPE");

                var isEquipment = (componentType.Name == "EQUIPMENT");

                // Equipment gets no component keyword. Other types use the first word of the type,
                // so "BEND (Return Bend)" gives BEND.
                if (!isEquipment)
                    sb.AppendLine(componentTypeString.Split(' ').First());


                // Connection elements are registered only on FLANGE End connectors that do not
                // lead to a pipe and do not lie within tolerance of a connector already
                // registered. The Verbindungselement is looked up by name once per element and
                // shared by its connectors.
                if (resolvedElementValues != null && resolvedElementValues.TryGetValue("VERBINDUNGSELEMENT", out string verbindungselelement))
                {
                    // Wenn 'e' zum ersten mal erwähnt wird, wird es im PCF Builder registriert. 
                    Verbindungselement v = VerbindungsElementHelper.GetVerbindungselement(verbindungselelement);
                    var t = GetConnectorSet(element);
                    if (t != null)
                    {
                        foreach (var conn in t.Cast<Connector>().Where(conn => conn.ConnectorType == ConnectorType.End).ToList())
                        {
                            // Prüft ob der Absoluten Koordinatenpunkt schon in der Liste ist.
                            bool containsPointAlready = false;
                            foreach (var item in Verbindungselemente.Keys)
                            {
                                // Uses a strict less-than against the tolerance, while
                                // CheckForSimilarPoint accepts equal distances.
                                if (item.Origin.DistanceTo(conn.Origin) < _xyzTolerance)
                                    containsPointAlready = true;
                            }
                            if (containsPointAlready)
                                continue;

                            // Nur Flanschseiten, die nicht an einem Rohr hängen, bekommen ein Verbindungselement.
                            if (componentType.Name == "FLANGE" && !IsConnectedToPipe(conn))
                                Verbindungselemente.Add(conn, v);
                        }
                    }
                }
                // The case labels match the full resolved type string, so variants with
                // parentheses need their own cases. Types without a case fall to Build_defaults.
                switch (componentTypeString)
                {
                    case "PIPE":
                        parsingResults.AddRange(Build_Pipe(element, sb));
                        break;
                    case "CAP":
                        parsingResults.AddRange(Build_Cap(element, sb));
                        break;
                    case "EQUIPMENT":
                        parsingResults.AddRange(Build_Equipment(element, sb, resolvedElementValues));
                        break;
                    case "FLANGE":
                        parsingResults.AddRange(Build_Flange(element, sb));
                        break;
                    case "INSTRUMENT":
                        // INSTRUMENT is built with the cap builder.
                        parsingResults.AddRange(Build_Cap(element, sb));
                        break;
                    case "INSTRUMENT-BALLOON":
                        parsingResults.AddRange(Build_Instrument_With_CoOrds(element, sb));
                        break;
                    case "INSTRUMENT-DIAL":
                        parsingResults.AddRange(Build_Instrument_With_CoOrds(element, sb));
                        break;
                    case "INSTRUMENT-EXTERNAL":
                        parsingResults.AddRange(Build_Instrument_With_CoOrds(element, sb));
                        break;
                    case "OLET":
                        parsingResults.AddRange(Build_Olet(element, sb));
                        break;
                    case "REDUCER-CONCENTRIC-TEED":
                        // Types listed here without a builder report an Error, which keeps their
                        // block out of the file.
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "REDUCER-ECCENTRIC":
                        parsingResults.AddRange(Build_Reducer(element, sb, true));
                        break;
                    case "TEE":
                        parsingResults.AddRange(BuildTee(element, sb));
                        break;
                    case "BEND (Return Bend)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "BEND-TEED (Fabricated Type)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "BEND-TEED (Flanged Type)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "ELBOW-TEED (with Integral Ends)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "FILTER-OFFSET":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "FILTER-RETURN":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "INSTRUMENT-OFFSET (Non-Primary Direction)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "INSTRUMENT-RETURN":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "INSTRUMENT-TEE":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "LAPJOINT-STUBEND (Stub-End Type)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "MISC-COMPONENT-OFFSET (Non-Primary Direction)":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "MISC-COMPONENT-RETURN":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "REDUCER-ECCENTRIC-TEED":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "SUPPORT":
                        parsingResults.AddRange(Build_Support(element, sb));
                        break;
                    case "TEE-SET-ON":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "TEE-STUB":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "TRAP-OFFSET":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "TRAP-RETURN":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;
                    case "Y-PIECE-FITTING":
                        parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_not_implemented")));
                        break;

                    default:
                        if (componentType != null)
                        {
                            // The default layout comes from the type's mandatory attributes. A
                            // CENTRE-POINT entry asks for the location point, and each entry
                            // starting with BRANCH adds one branch point.
                            bool needCentrePoint = componentType.MandatoryAttributes.Contains("CENTRE-POINT");
                            int anzahlBranchPoint = componentType.MandatoryAttributes.Count(x => x.StartsWith("BRANCH"));

                            parsingResults.AddRange(Build_defaults(element, sb, needCentrePoint, anzahlBranchPoint));
                        }
                        break;
                }

                // Mit den Resolved-Values weiterverfahren
                if (!resolvedElementValues.TryGetValue("SKEY", out string skey) && element is not Pipe && !isEquipment)
                {
                    // A missing SKEY key is an Error except for pipes and equipment. The new list
                    // drops the builder results gathered above.
                    return new List<ParsingResult> { new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_SKey")) };
                }

                if (element is not Pipe && !isEquipment)
                {
                    resolvedElementValues.Remove("SKEY");
                    // For other parts, the SKEY line follows the geometry lines. An empty value
                    // still prints the keyword.
                    sb.AppendLine("    SKEY " + skey);
                }
                else
                {
                    // Für Pipes kommt kein SKEY, aber der CutLength muss ebenfalls exportiert werden.
                    BuildCutLength(sb, element);
                }

                // Trailing lines after the geometry come in this order: supplementary attributes,
                // material, Revit identity, then any WELD records. Equipment gets only the
                // supplementary attributes.
                parsingResults.AddRange(BuildSupplementaryAttributes(sb, element, componentType, resolvedElementValues));

                if(!isEquipment)
                    parsingResults.AddRange(ReadMaterialFromElement(sb, resolvedElementValues, element));


                if(!isEquipment)
                    BuildRevitElementInformation(element, sb);


                if (!isEquipment)
                    parsingResults.AddRange(BuildWeld(element, skey, sb, componentType));

                // Any Error from the steps above keeps the whole block out of the file. Material
                // codes, welds and connection elements registered for it stay registered.
                var worstResult = ParsingResult.GetWorstResult(parsingResults);
                if (worstResult != ParsingErrorType.Error)
                    _builderComponents.Append(sb);

                // Ensures every element handled here shows up in the results at least once.
                if (parsingResults.Count() == 0)
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Okay, element, ""));

                // MESSAGE is written straight to _builderComponents. It lands after this element's
                // block, or on its own when the block was dropped.
                if (!isEquipment)
                    BuildMessage(_builderComponents, element);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                // Any exception becomes an Error result carrying its message, and the partial
                // output in sb is discarded.
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, ex.Message));
            }
            return parsingResults;
        }

        /// <summary>
        /// Adds a MESSAGE record holding the text of one built-in parameter, placed at the
        /// element's position. Nothing is written if the parameter is missing or empty, or if no
        /// position can be found. Exceptions are only logged.
        /// </summary>
        private static void BuildMessage(StringBuilder stringBuilder, Element element)
        {
            try
            {
                if (element == null)
                {
                    Logger.Write("Element ist null.", LogLevel.Warning);
                    return;
                }

                // --- listSize abrufen ---
                var param = element.get_Parameter((BuiltInParameter)(-1010106L));
                if (param == null || !param.HasValue)
                    return;

                string listSizeValue = param.AsString();
                if (string.IsNullOrEmpty(listSizeValue))
                    return;

                // --- Position bestimmen (bei FamilyInstance → LocationPoint, bei Pipe → Curve-Mittelpunkt) ---
                XYZ position = GetElementPosition(element);
                if (position == null)
                    return;

                // --- MESSAGE + TEXT schreiben ---
                stringBuilder.AppendLine("MESSAGE");
                // The position goes through FormatPoint, so it snaps to nearby points and is
                // printed in mm.
                stringBuilder.AppendLine(FormatPoint(position, PointType.CO_ORDS));
                stringBuilder.AppendLine($"    TEXT   {listSizeValue}");
            }
            catch (Exception ex)
            {
                // --- Fehlerbehandlung ---
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Used for pipes and equipment in place of the SKEY line. Writes the trimmed parameter
        /// value as a cut-length attribute unless it contains the capital letters PL, checked
        /// ordinally. For example, 1250 writes BOMCOLUMN_CutLength_1250, while any value containing
        /// PL writes nothing.
        /// </summary>
        private static void BuildCutLength(StringBuilder stringBuilder, Element element)
        {
            try
            {
                if (element == null)
                {
                    Logger.Write("Element ist null.", LogLevel.Warning);
                    return;
                }

                // --- listSize abrufen ---
                var param = element.get_Parameter((BuiltInParameter)(-1010106L));
                if (param?.HasValue != true)
                    return;

                string listSizeValue = param.AsString()?.Trim();
                if (string.IsNullOrEmpty(listSizeValue))
                    return;

                // --- Abgelängt Rohre haben in der BOM dieses Label ---
                if (listSizeValue.IndexOf("PL", StringComparison.Ordinal) < 0)
                {
                    stringBuilder.AppendLine($"    COMPONENT-ATTRIBUTE80   BOMCOLUMN_CutLength_{listSizeValue}");
                }
            }
            catch (Exception ex)
            {
                // --- Fehlerbehandlung ---
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Writes each supplementary attribute listed for this component type that has a non-empty
        /// value, in the order of the global SupplementaryAttributes list. Missing values are
        /// skipped silently, so the returned list stays empty.
        /// </summary>
        private static List<ParsingResult> BuildSupplementaryAttributes(StringBuilder stringBuilder, Element element, ComponentType componentType, Dictionary<string, string> elementValues)
        {
            List<ParsingResult> parsingResults = [];
            var supplementaryAttributes = SupplementaryAttributes.Where(x => componentType.SupplementaryAttributes.Contains(x.Name)).ToList();
            foreach (var item in supplementaryAttributes)
            {
                if (!elementValues.TryGetValue(item.Name, out var value))
                    continue;

                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                stringBuilder.AppendLine($"    {item.Name} {value}");
            }
            return parsingResults;
        }

        /// <summary>
        /// Appends identity lines: family and type name for family instances, the pipe's Name for
        /// pipes, and the element id for every element. Elements with an invalid id get none of
        /// these.
        /// </summary>
        private static void BuildRevitElementInformation(Element element, StringBuilder sb)
        {
            if (element.Id == ElementId.InvalidElementId) return;

            if (element is FamilyInstance fi)
            {
                sb.AppendLine($"    COMPONENT-ATTRIBUTE97 (Revit Family Name)  {fi.Symbol.Family.Name}");
                sb.AppendLine($"    COMPONENT-ATTRIBUTE98 (Revit Family Type)  {fi.Symbol.Name}");
            }
            else if (element is Pipe pipe)
            {
                sb.AppendLine($"    COMPONENT-ATTRIBUTE99 (Revit Pipe Type)  {pipe.Name}");
            }

            sb.AppendLine($"    UNIQUE-COMPONENT-IDENTIFIER {VersionSaveRevitHelper.GetElementId(element)}");
        }

        /// <summary>
        /// Writes WELD records for welded parts. The weld type is the last two characters of a
        /// four-character SKEY. BW and SW stay as they are, WN becomes BW, and anything else means
        /// no welds; for example, FLWN gives BW. A non-empty weld SKEY in the configuration
        /// overrides the result.
        /// </summary>
        private static List<ParsingResult> BuildWeld(Element element, string skey, StringBuilder sb, ComponentType componentType)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();
            if (string.IsNullOrEmpty(skey))
                return parsingResults;

            if (skey.Length != 4)
                return parsingResults;

            string weldType = skey.Substring(2, 2);

            if (weldType != "BW" && weldType != "WN" && weldType != "SW")
                return parsingResults;

            if (weldType == "WN")
                weldType = "BW";
            if (ConfigManager.Iso.WeldSkey != string.Empty)
                weldType = ConfigManager.Iso.WeldSkey;

            var t = GetConnectorSet(element);
            var connectors = t?.Cast<Connector>().ToList();
            if (connectors == null)
                return parsingResults;

            // Every connector type is visited, not only End. Points already welded are skipped, so
            // a joint between two exported parts gets one weld.
            foreach (var conn in connectors)
            {
                if (ExistsWeldPoint(conn.Origin))
                    continue;

                // Nur bei FLANGE eine Schweißnaht malen wenn auch ein Pipe angeschlossen ist.
                if (componentType.Name == "FLANGE" && !IsConnectedToPipe(conn))
                    continue;

                // Both END-POINT lines share the connector origin, which gives a zero-length weld
                // with the connector's diameter as bore.
                welds.Add(conn.Origin);
                sb.AppendLine($"WELD");
                sb.AppendLine(FormatPoint(conn.Origin, PointType.END_POINT, conn.Radius));
                sb.AppendLine(FormatPoint(conn.Origin, PointType.END_POINT, conn.Radius));
                sb.AppendLine($"    FABRICATION-ITEM");
                sb.AppendLine($"    SKEY {weldType}");
            }

            return parsingResults;
        }

        /// <summary>
        /// Uses XYZ.IsAlmostEqualTo with its default tolerance, not _xyzTolerance.
        /// </summary>
        private static bool ExistsWeldPoint(XYZ point)
        {
            foreach (var item in welds)
            {
                if (item.IsAlmostEqualTo(point))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes END-CONNECTION-EQUIPMENT with the CONNECTION-REFERENCE value for each equipment
        /// connector that a connector of another exported element is connected to. Missing
        /// connectors and a missing reference are both reported before returning. Connectors
        /// attached only to elements outside the export get no record.
        /// </summary>
        private static List<ParsingResult> Build_Equipment(Element element, StringBuilder sb, Dictionary<string, string> elementValues)
        {
            var parsingResults = new List<ParsingResult>();

            var connectors = GetConnectorSet(element)?.Cast<Connector>();
            if (connectors == null)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Connectoren")));

            elementValues.TryGetValue("CONNECTION-REFERENCE", out var connectionReference);
            if (string.IsNullOrEmpty(connectionReference))
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_ConnectionReference")));

            if(parsingResults.Count > 0)
                return parsingResults;


            // The search scans every connector of every other exported element, so its cost grows
            // with the export size for each equipment connector.
            foreach (var connector in connectors)
            {
                // Suche nach einem anderen Element, welches eine eingehende Verbindung erstellt. Eventuell wird 'element' deshalb fälschlicherweise rausgeschrieben.
                var c = _allElements
                    .Where(e => e.Id != element.Id) // Element selbst ausscchließen
                    .SelectMany(e => GetConnectorSet(e)?.Cast<Connector>() ?? Enumerable.Empty<Connector>()) // Alle Connectors aller Elemente
                    .FirstOrDefault(otherConnector => otherConnector.IsConnectedTo(connector));

                if (c != null)
                {
                    sb.AppendLine("END-CONNECTION-EQUIPMENT");
                    sb.AppendLine(FormatPoint(connector, PointType.CO_ORDS));
                    sb.AppendLine($"    CONNECTION-REFERENCE {connectionReference}");
                }
            }


            return parsingResults;
        }

        /// <summary>
        /// Returns the first stored point within _xyzTolerance, equal distance included; otherwise
        /// it stores and returns the new point. The earliest point wins: with a tolerance of 0.01,
        /// a new point 0.005 away from a stored one prints the stored coordinates.
        /// </summary>
        public static XYZ CheckForSimilarPoint(XYZ newPoint)
        {
            // Durchlaufe alle bereits vorhandenen XYZ-Punkte
            foreach (var existingPoint in _xyzList)
            {
                // Prüfe, ob der neue Punkt innerhalb der Toleranz liegt
                if (existingPoint.DistanceTo(newPoint) <= _xyzTolerance)
                {
                    // Gib den Punkt zurück, wenn er in der Nähe ist
                    return existingPoint;
                }
            }

            // Wenn kein ähnlicher Punkt gefunden wird, den neuen Punkt hinzufügen
            _xyzList.Add(newPoint);
            return newPoint;
        }

        /// <summary>
        /// Connector overload that uses the connector's origin and radius. Its third argument is
        /// the branch counter, not a radius.
        /// </summary>
        public static string FormatPoint(Connector connector, PointType type, int branchPointCounter = 1, string endType = "")
        {

            XYZ intXYZ = new XYZ(connector.Origin.X, connector.Origin.Y, connector.Origin.Z);

            double intRadius = connector.Radius;

            return FormatPoint(intXYZ, type, intRadius, branchPointCounter, endType);
        }

        /// <summary>
        /// Snaps the point, optionally moves it into shared coordinates, converts feet to
        /// millimetres with four decimals in invariant culture, and prints the record for the point
        /// type. The radius is doubled, so the bore written is a diameter: radius 0.25 ft gives
        /// 152.4000. CENTRE-POINT and CO-ORDS omit bore and end type, and a null point gives an
        /// empty string.
        /// </summary>
        public static string FormatPoint(XYZ point, PointType type, double radius = 0.0, int branchPointCounter = 1, string endType = "")
        {
            if (point == null) return string.Empty;

            // Snapping happens in internal coordinates before the transform, so the stored list
            // holds untransformed points.
            point = CheckForSimilarPoint(point);

            // --- Transformation in Projekt-Shared-Koordinaten ---
            if (ConfigManager.Iso.SharedCoordinateSystem && _internalToShared != null)
            {
                point = _internalToShared.OfPoint(point);
            }

            // --- Umrechnung Feet → mm ---
            // Invariante Kultur: sonst schreibt deutsches Windows '12,5' und PCFView/
            // ISOGEN interpretieren das Komma nicht als Dezimaltrenner.
            string x = UnitUtils.ConvertFromInternalUnits(point.X, UnitTypeId.Millimeters).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            string y = UnitUtils.ConvertFromInternalUnits(point.Y, UnitTypeId.Millimeters).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            string z = UnitUtils.ConvertFromInternalUnits(point.Z, UnitTypeId.Millimeters).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            string r = UnitUtils.ConvertFromInternalUnits(radius * 2.0, UnitTypeId.Millimeters).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);

            switch (type)
            {
                case PointType.END_POINT:
                    // endType follows the bore, for example FL for a flange face. An empty end
                    // type leaves a trailing space.
                    return $"    END-POINT {x} {y} {z} {r} {endType}";

                case PointType.BRANCH_POINT:
                    return $"    BRANCH{branchPointCounter}-POINT {x} {y} {z} {r} {endType}";

                case PointType.CENTRE_POINT:
                    return $"    CENTRE-POINT {x} {y} {z}";

                case PointType.CO_ORDS:
                    return $"    CO-ORDS {x} {y} {z}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the connectors of an MEP family instance or an MEP curve. It returns null for
        /// other elements and for a missing manager or empty set, so callers need only one null
        /// check.
        /// </summary>
        public static ConnectorSet GetConnectorSet(Element element)
        {
            if (element == null) return null;

            if (element is FamilyInstance fi && fi.MEPModel != null)
            {
                var connMgr = fi.MEPModel.ConnectorManager;
                if (connMgr == null) return null;

                var conns = connMgr.Connectors;
                if (conns == null || conns.IsEmpty) return null;

                return conns;
            }
            else if (element is MEPCurve mc)
            {
                var connMgr = mc.ConnectorManager;
                if (connMgr == null) return null;

                var conns = connMgr.Connectors;
                if (conns == null || conns.IsEmpty) return null;

                return conns;
            }

            return null;
        }

        /// <summary>
        /// Returns the location point for point-based elements, or the normalized midpoint of a
        /// bound location curve. Unbound curves, other location types and exceptions give null.
        /// </summary>
        private static XYZ GetElementPosition(Element element)
        {
            try
            {
                var location = element.Location;

                // Fall 1: Elemente mit Punktlocation (z. B. FamilyInstance)
                if (location is LocationPoint lp)
                {
                    return lp.Point;
                }

                // Fall 2: Elemente mit Kurven-Location (z. B. MEPCurve / Pipe)
                if (location is LocationCurve lc)
                {
                    var curve = lc.Curve;
                    if (curve != null)
                    {
                        if (curve.IsBound)
                        {
                            return curve.Evaluate(0.5, true);
                        }
                        else
                        {
                            Logger.Write($"Kurve von Element {element.Id} ist ungebunden.", LogLevel.Debug);
                        }
                    }
                }

                // Fall 3: Kein unterstützter Location-Typ
                Logger.Write($"Elementtyp {element.GetType().Name} hat keine auswertbare Location.", LogLevel.Debug);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Prüft, ob zwei Connectoren in entgegengesetzte oder gleiche Richtung zeigen.
        /// </summary>
        /// <param name="connector1">Erster Connector.</param>
        /// <param name="connector2">Zweiter Connector.</param>
        /// <returns>True, wenn die Connectoren in entgegengesetzte oder gleiche Richtung zeigen, sonst False.</returns>
        private static bool AreConnectorsOppositeOrSameDirection(Connector connector1, Connector connector2)
        {
            // Compares the connectors' Z axes. An absolute dot product above 1 - 1e-6 counts as
            // parallel in either sense: +X against -X gives -1 and passes, while +X against +Y
            // gives 0 and fails.
            XYZ direction1 = connector1.CoordinateSystem.BasisZ.Normalize();
            XYZ direction2 = connector2.CoordinateSystem.BasisZ.Normalize();

            double dotProduct = direction1.DotProduct(direction2);

            double tolerance = 1e-6;
            return Math.Abs(dotProduct) > 1.0 - tolerance;
        }
        #endregion

        #region Projektabhängige Builder
        /// <summary>
        /// Generic builder for types without their own case. Takes the connectors in set order and
        /// moves the last anzahlBranchPoints of them to branch points. It writes the rest as
        /// END-POINTs, then BRANCHn-POINTs numbered from 1, then CENTRE-POINT if needed. With three
        /// connectors and one branch, the first two become end points and the third BRANCH1-POINT.
        /// </summary>
        private static List<ParsingResult> Build_defaults(Element element, StringBuilder stringBuilder, bool needCentrePoint, int anzahlBranchPoints = 0)
        {
            var parsingResults = new List<ParsingResult>();

            var t = GetConnectorSet(element)?.Cast<Connector>().ToList();
            List<Connector> connectors = t;

            // Checks collect every problem before returning, so one element can report missing
            // connectors and a missing location point together.
            if (connectors == null)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Connectoren")));
            else if (connectors.Count < anzahlBranchPoints)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_BranchPoints")));

            LocationPoint mepLocation = null;
            if (needCentrePoint)
            {
                mepLocation = element.Location as LocationPoint;
                if (mepLocation == null)
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_LocationPoint")));
            }

            if (parsingResults.Count > 0)
                return parsingResults;

            List<Connector> branchPoints = new();

            for (int i = 0; i < anzahlBranchPoints; i++)
            {
                var c = connectors.Last();
                branchPoints.Add(c);
                connectors.Remove(c);
            }

            foreach (var connector in connectors)
            {
                stringBuilder.AppendLine(FormatPoint(connector.Origin, PointType.END_POINT, connector.Radius));
            }

            for (int i = 0; i < branchPoints.Count; i++)
            {
                stringBuilder.AppendLine(FormatPoint(branchPoints[i].Origin, PointType.BRANCH_POINT, branchPoints[i].Radius, i + 1));
            }

            if (needCentrePoint)
                stringBuilder.AppendLine(FormatPoint(mepLocation.Point, PointType.CENTRE_POINT));

            return parsingResults;
        }



        /// <summary>
        /// Writes an END-POINT for each End connector of a pipe, in connector set order. Any
        /// element that is not a Pipe is an Error.
        /// </summary>
        private static List<ParsingResult> Build_Pipe(Element element, StringBuilder stringBuilder)
        {
            var parsingResults = new List<ParsingResult>();

            var pipeInstance = element as Pipe;
            if (pipeInstance == null)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Pipe_Cast")));

            if (parsingResults.Count > 0)
                return parsingResults;

            var connMgr = pipeInstance.ConnectorManager;
            var connSet = connMgr.Connectors;

            // Schreibt FormatPoint(connectorZeileneintrag) für jeden der Connectoren. Ein Pipe hat nur End und Flow Connectoren
            foreach (Connector connector in connSet)
            {
                // Only End connectors become end points.
                if (connector.ConnectorType == ConnectorType.End)
                {
                    stringBuilder.AppendLine(FormatPoint(connector.Origin, PointType.END_POINT, connector.Radius));
                }
            }
            return parsingResults;
        }

        /// <summary>
        /// The centre point is a connected curve connector on a pipe, found among the references of
        /// the olet's connectors. The branch point is the olet connector farthest from that centre
        /// point.
        /// </summary>
        private static List<ParsingResult> Build_Olet(Element el, StringBuilder sb)
        {
            var parsingResults = new List<ParsingResult>();

            var connectors = GetConnectorSet(el)?.Cast<Connector>().ToList();
            if (connectors == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, i18n.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }

            // Zentralen Punkt finden
            Connector cp = null;
            foreach (Connector c in connectors)
            {
                // break leaves only the inner loop, so a match found through a later olet
                // connector replaces an earlier one.
                foreach (Connector conn in c.AllRefs)
                {
                    if (conn.ConnectorType == ConnectorType.Curve && conn.IsConnected && conn.Owner is Pipe)
                    {
                        cp = conn;
                        break;
                    }
                }
            }

            if (cp == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, i18n.GetString("Error_Did_Not_Find_CentrePoint")));
                return parsingResults;
            }

            // Weitesten Punkt von cp finden
            double maxDistance = 0.0;
            Connector branchPoint = null;

            foreach (Connector c in connectors)
            {
                double distance = c.Origin.DistanceTo(cp.Origin);
                // Only a strictly greater distance wins, so ties keep the earlier connector. If
                // every connector lies exactly on cp, none is chosen and an Error follows.
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    branchPoint = c;
                }
            }

            if (branchPoint == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, i18n.GetString("Error_Did_Not_Find_Branch_Connector")));
                return parsingResults;
            }

            // CENTRE-POINT drops the radius. The branch uses the olet connector's radius through
            // the connector overload.
            sb.AppendLine(FormatPoint(cp, PointType.CENTRE_POINT));
            sb.AppendLine(FormatPoint(branchPoint, PointType.BRANCH_POINT));
            return parsingResults;
        }

        /// <summary>
        /// Requires exactly one connector. Writes CO-ORDS at the origin of the pipe curve connector
        /// that this connector references, not at the support's own connector.
        /// </summary>
        private static List<ParsingResult> Build_Support(Element el, StringBuilder sb)
        {
            var parsingResults = new List<ParsingResult>();

            var connectors = GetConnectorSet(el)?.Cast<Connector>().ToList();
            if (connectors == null || connectors.Count() != 1)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, i18n.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }


            Connector pipeConnector = null;
            foreach (Connector connector in connectors)
            {
                foreach (Connector connRef in connector.AllRefs)
                {
                    if (connRef.ConnectorType == ConnectorType.Curve && connRef.IsConnected && connRef.Owner is Pipe)
                    {
                        pipeConnector = connRef;
                        break;
                    }
                }
            }

            if (pipeConnector == null)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, i18n.GetString("Error_Did_Not_Find_Branch_Connector")));
                return parsingResults;
            }

            // Through the connector overload, the radius is read but not printed for CO-ORDS.
            sb.AppendLine(FormatPoint(pipeConnector, PointType.CO_ORDS));
            return parsingResults;
        }

        /// <summary>
        /// Needs exactly two End connectors. The first one leading to a pipe is the welded end, and
        /// the other gets the FL end type; if both lead to pipes, the second is marked FL. If
        /// neither leads to a pipe, both are written plain in set order.
        /// </summary>
        private static List<ParsingResult> Build_Flange(Element el, StringBuilder sb)
        {
            var parsingResults = new List<ParsingResult>();

            var connectors = GetConnectorSet(el)?.Cast<Connector>().Where(conn => conn.ConnectorType == ConnectorType.End).ToList();
            if (connectors == null || connectors.Count() != 2)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, el, i18n.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }

            // Schweißseite: Connector, der an einem Rohr hängt. Die andere Seite ist die Flanschseite.
            Connector weldedEnd = connectors.FirstOrDefault(c => IsConnectedToPipe(c));
            var flange = connectors.FirstOrDefault(c => !ReferenceEquals(c, weldedEnd));

            if (flange != null && weldedEnd != null)
            {
                // In the connector overload, 1 is the branch counter and FL the end type; the bore
                // still comes from the connector radius.
                sb.AppendLine(FormatPoint(flange, PointType.END_POINT, 1, "FL"));
                sb.AppendLine(FormatPoint(weldedEnd, PointType.END_POINT, 1, ""));
            }
            else
            {
                sb.AppendLine(FormatPoint(connectors[0], PointType.END_POINT));
                sb.AppendLine(FormatPoint(connectors[1], PointType.END_POINT));
            }
            return parsingResults;
        }

        /// <summary>
        /// Writes ISO-SPLIT-POINT only for an element with exactly two connectors at the same
        /// position. Anything else writes nothing and reports nothing.
        /// </summary>
        private static void BuildSplitPoint(Element element, StringBuilder stringBuilder)
        {
            var t = GetConnectorSet(element)?.Cast<Connector>().ToList();
            if (t == null || !(t.Count() == 2)) return;

            // IsAlmostEqualTo uses Revit's default tolerance here.
            if (t[0].Origin.IsAlmostEqualTo(t[1].Origin))
            {
                stringBuilder.AppendLine("ISO-SPLIT-POINT");
                stringBuilder.AppendLine(FormatPoint(t[0].Origin, PointType.CO_ORDS));
            }
        }

        /// <summary>
        /// Needs exactly three End connectors. The first pair found with parallel axes is the run,
        /// and the remaining connector is the branch. With axes +X, -X and +Y, pair 0,1 is
        /// parallel, so connector 2 becomes BRANCH1-POINT. Output keeps connector order and adds
        /// CENTRE-POINT when the tee has a location point.
        /// </summary>
        private static List<ParsingResult> BuildTee(Element element, StringBuilder stringBuilder)
        {
            var parsingResults = new List<ParsingResult>();
            var connectors = GetConnectorSet(element)?.Cast<Connector>().Where(conn => conn.ConnectorType == ConnectorType.End).ToList();

            if (connectors == null || connectors.Count != 3)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Connectoren")));
                return parsingResults;
            }

            // -1 means no branch has been found yet.
            int branchConnectorIndex = -1;
            int connectorCount = connectors.Count;

            for (int i = 0; i < connectorCount; i++)
            {
                for (int j = i + 1; j < connectorCount; j++)
                {
                    // Prüfen, ob beide zueinander entgegengesetzt gerade durchgehend sind
                    if (AreConnectorsOppositeOrSameDirection(connectors[i], connectors[j]))
                    {
                        // Der andere Connector ist der Branch. Da Tee nur drei Connectoren hat.
                        branchConnectorIndex = Enumerable.Range(0, connectorCount).First(k => k != i && k != j);
                        // Stops the inner loop; the check below ends the outer loop as well.
                        break;
                    }
                }

                if (branchConnectorIndex != -1)
                {
                    break;
                }
            }

            if (branchConnectorIndex == -1)
            {
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, "No branch found!"));
                return parsingResults;
            }

            // --- Ausgabe aller Connectoren ---
            for (int i = 0; i < connectorCount; i++)
            {
                var connector = connectors[i];
                stringBuilder.AppendLine(FormatPoint(
                    connector.Origin,
                    i == branchConnectorIndex ? PointType.BRANCH_POINT : PointType.END_POINT,
                    connector.Radius));
            }

            // --- Optional: MEP-LocationPoint ausgeben (z. B. für Fittings, FamilyInstances) ---
            if (element.Location is LocationPoint mepLocation)
            {
                var centerXyz = new XYZ(mepLocation.Point.X, mepLocation.Point.Y, mepLocation.Point.Z);
                stringBuilder.AppendLine(FormatPoint(centerXyz, PointType.CENTRE_POINT));
            }

            return parsingResults;
        }

        /// <summary>
        /// Also used for INSTRUMENT. Two connectors give two END-POINTs plus a CENTRE-POINT at the
        /// location point. One connector gives a second END-POINT, moved from the connector by the
        /// element height against its Z axis, or placed on the connector itself when the height is
        /// 0. Any other count writes no geometry and reports no error.
        /// </summary>
        private static List<ParsingResult> Build_Cap(Element element, StringBuilder stringBuilder)
        {
            var parsingResults = new List<ParsingResult>();
            var connectors = GetConnectorSet(element)?.Cast<Connector>();
            if (connectors == null)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Connectoren")));

            if (parsingResults.Count > 0)
                return parsingResults;

            if (connectors.Count() == 2)
            {
                foreach (var connector in connectors)
                {
                    stringBuilder.AppendLine(FormatPoint(connector.Origin, PointType.END_POINT, connector.Radius));
                }

                // A missing location point throws here. ComponentTypeSwitch catches it and turns
                // the element into an Error.
                var mepLocation = element.Location as LocationPoint;
                var centerXyz = new XYZ(mepLocation.Point.X, mepLocation.Point.Y, mepLocation.Point.Z);
                stringBuilder.AppendLine(FormatPoint(centerXyz, PointType.CENTRE_POINT));
            }
            else if (connectors.Count() == 1)
            {
                var connector = connectors.First();
                stringBuilder.AppendLine(FormatPoint(connector.Origin, PointType.END_POINT, connector.Radius));

                // Zweiter Endpunkt: um die Elementhöhe entgegen der Connector-Richtung versetzt
                double height = GetElementHeight(element);
                if (height > 0)
                {
                    var basisZ = connector.CoordinateSystem.BasisZ.Normalize();
                    // For example, origin (0,0,0), axis +Z and height 0.5 ft put the second end at
                    // (0,0,-0.5).
                    var capEndVec = connector.Origin - height * basisZ;
                    stringBuilder.AppendLine(FormatPoint(capEndVec, PointType.END_POINT, connector.Radius));
                }
                else
                {
                    stringBuilder.AppendLine(FormatPoint(connector.Origin, PointType.END_POINT, connector.Radius));
                }
            }

            return parsingResults;
        }

        /// <summary>
        /// Used for balloon, dial and external instruments. Exactly one connector gives the
        /// END-POINT, and the location point gives CO-ORDS.
        /// </summary>
        private static List<ParsingResult> Build_Instrument_With_CoOrds(Element element, StringBuilder stringBuilder)
        {
            var parsingResults = new List<ParsingResult>();

            var connectors = GetConnectorSet(element)?.Cast<Connector>();

            if(connectors == null || connectors.Count() != 1)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Connectoren")));

            LocationPoint instrumentLocation = element.Location as LocationPoint;
            if (instrumentLocation == null)
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_LocationPoint")));

            if (parsingResults.Count > 0)
                return parsingResults;

            stringBuilder.AppendLine(FormatPoint(connectors.First().Origin, PointType.END_POINT, connectors.First().Radius));
            stringBuilder.AppendLine(FormatPoint(instrumentLocation.Point, PointType.CO_ORDS));
            return parsingResults;
        }

        /// <summary>
        /// Needs exactly two connectors. The larger radius is written first, and equal radii keep
        /// set order. With needsFlatDirection a FLAT-DIRECTION line follows, and a direction that
        /// cannot be found is reported as Error.
        /// </summary>
        private static List<ParsingResult> Build_Reducer(Element element,StringBuilder stringBuilder, bool needsFlatDirection)
        {
            var parsingResults = new List<ParsingResult>();

            var t = GetConnectorSet(element)?.Cast<Connector>();
            if (t == null || !(t.Count() == 2))
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Connectoren")));

            if (parsingResults.Count > 0)
                return parsingResults;

            // Sortieren, sodass der größere Connector immer zuerst kommt
            Connector largerConnector = t.ElementAt(0);
            Connector smallerConnector = t.ElementAt(1);
            // For example, radii 0.25 and 0.5 are swapped so the 0.5 end prints first.
            if (largerConnector.Radius < smallerConnector.Radius)
            {
                var temp = largerConnector;
                largerConnector = smallerConnector;
                smallerConnector = temp;
            }

            if (parsingResults.Count > 0)
                return parsingResults;

            stringBuilder.AppendLine(FormatPoint(largerConnector.Origin, PointType.END_POINT, largerConnector.Radius));
            stringBuilder.AppendLine(FormatPoint(smallerConnector.Origin, PointType.END_POINT, smallerConnector.Radius));

            if (needsFlatDirection)
            {
                var flatDirection = GetFlatDirection(largerConnector, smallerConnector);
                if (string.IsNullOrEmpty(flatDirection))
                    parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_FlatDirection")));

                stringBuilder.AppendLine($"    FLAT-DIRECTION {flatDirection}");

            }

            return parsingResults;
        }


        #endregion

        #region HelferMethoden

        /// <summary>
        /// For each axis direction, both connector origins are pushed out by their own radius along
        /// it. The axis most nearly perpendicular to the line between the pushed points wins, and
        /// ties keep the earlier axis. With origins (0,0,0) r 0.5 and (1,0,0) r 0.25, UP gives a
        /// dot of about 0.24 while EAST gives 1. DOWN, NORTH and SOUTH equal UP's value, so UP, met
        /// first, is kept. Any exception yields an empty string.
        /// </summary>
        private static string GetFlatDirection(Connector connector1, Connector connector2)
        {
            try
            {
                XYZ lp1 = connector1.Origin;
                double lr1 = connector1.Radius;
                XYZ lp2 = connector2.Origin;
                double lr2 = connector2.Radius;

                // Rechtwinklige Richtungen definieren
                var directions = new Dictionary<string, XYZ>
                {
                    { "UP", new XYZ(0, 0, 1) },
                    { "DOWN", new XYZ(0, 0, -1) },
                    { "NORTH", new XYZ(0, 1, 0) },
                    { "SOUTH", new XYZ(0, -1, 0) },
                    { "EAST", new XYZ(1, 0, 0) },
                    { "WEST", new XYZ(-1, 0, 0) }
                };

                string bestMatch = string.Empty;
                double smallestAngleDifference = double.MaxValue;

                // Für jede mögliche Richtung berechnen:
                foreach (var dir in directions)
                {
                    XYZ d1_2 = lp1 + dir.Value * lr1;
                    XYZ d2_2 = lp2 + dir.Value * lr2;
                    XYZ direction = (d1_2 - d2_2).Normalize();

                    // Skalarprodukt (Winkeldifferenz)
                    double dotProduct = direction.DotProduct(dir.Value);
                    // Smaller absolute dot product means closer to perpendicular.
                    double angleDifference = Math.Abs(dotProduct);

                    // Prüfen, ob die Richtung näher liegt als die bisherige
                    if (angleDifference < smallestAngleDifference)
                    {
                        smallestAngleDifference = angleDifference;
                        bestMatch = dir.Key;
                    }
                }

                return bestMatch;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Numbers distinct ITEM-DESCRIPTION texts 1, 2, 3 in first-seen order and writes the code
        /// and text; descriptions A, B, A get codes 1, 2, 1. Codes stay unique because entries are
        /// never removed during a run. A missing or empty description is reported as Error, and the
        /// code lines are still written to the buffer.
        /// </summary>
        private static List<ParsingResult> ReadMaterialFromElement(StringBuilder stringBuilder, Dictionary<string, string> elementValues, Element element)
        {
            List<ParsingResult> parsingResults = new List<ParsingResult>();

            if (!elementValues.TryGetValue("ITEM-DESCRIPTION", out string longDescription))
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, "Fehlerhaftes Dictionary!"));

            if (string.IsNullOrEmpty(longDescription))
                parsingResults.Add(new ParsingResult(ParsingErrorType.Error, element, i18n.GetString("Error_Message_Material_Description")));


            string key = MaterialInformations.ContainsValue(longDescription)
                ? MaterialInformations.FirstOrDefault(x => x.Value == longDescription).Key
                : null;

            if(key == null)
            {
                key = (MaterialInformations.Count + 1).ToString();
                MaterialInformations.Add(key, longDescription);
            }

            stringBuilder.AppendLine($"    ITEM-CODE {key}");
            stringBuilder.AppendLine($"    DESCRIPTION {longDescription}");

            return parsingResults;
        }

        /// <summary>
        /// The MATERIALS heading is always written. Each registered description then gets one
        /// ITEM-CODE line and one DESCRIPTION line.
        /// </summary>
        private static void BuildMaterials()
        {
            _builderMaterials.AppendLine("MATERIALS");

            if (MaterialInformations.Count == 0)
                return;

            foreach (var item in MaterialInformations)
            {
                _builderMaterials.AppendLine($"ITEM-CODE {item.Key}");
                _builderMaterials.AppendLine($"    DESCRIPTION {item.Value}");
            }
        }

        /// <summary>
        /// Height of a family instance along its first connector's axis. The axis is turned into
        /// family coordinates, and the diagonal of the fine-detail original geometry's bounding box
        /// is projected onto it. A box of 0.2 x 0.2 x 0.5 ft with local axis (0,0,1) gives 0.5.
        /// Non-family elements, no connector, no geometry or any exception give 0.
        /// </summary>
        public static double GetElementHeight(Element el)
        {
            try
            {
                Logger.Write("Starte Berechnung der Elementhöhe", LogLevel.Debug);

                if (el is not FamilyInstance fi)
                {
                    Logger.Write("Element ist keine FamilyInstance", LogLevel.Warning);
                    return 0.0;
                }

                var connectors = fi.MEPModel?.ConnectorManager?.Connectors;
                if (connectors == null)
                {
                    Logger.Write("Kein MEP-Connector gefunden", LogLevel.Warning);
                    return 0.0;
                }

                var conn = connectors.Cast<Connector>().FirstOrDefault();
                if (conn == null)
                {
                    Logger.Write("Kein gültiger Connector gefunden", LogLevel.Warning);
                    return 0.0;
                }

                // Connector-Richtung in das lokale Koordinatensystem der Familie übertragen
                Transform transform = fi.GetTransform();
                XYZ worldDirection = conn.CoordinateSystem.BasisZ;
                Transform inverse = transform.Inverse;
                // OfVector ignores translation, so only the instance's rotation affects the
                // direction.
                XYZ localDirection = inverse.OfVector(worldDirection);

                var options = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                };

                // Original geometry is in the family's own coordinates, which is why the axis was
                // moved into them above.
                GeometryElement geomElement = fi.GetOriginalGeometry(options);
                if (geomElement == null)
                {
                    Logger.Write("Keine Geometrie gefunden", LogLevel.Warning);
                    return 0.0;
                }

                BoundingBoxXYZ boundingBox = geomElement.GetBoundingBox();
                if (boundingBox == null)
                {
                    Logger.Write("Keine BoundingBox gefunden", LogLevel.Warning);
                    return 0.0;
                }

                double h0 = Math.Abs((boundingBox.Max - boundingBox.Min).DotProduct(localDirection));

                Logger.Write($"Berechnete Höhe: {h0}", LogLevel.Info);

                return h0;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return 0.0;
            }
        }

        /// <summary>
        /// True when a connected reference of the connector belongs to a pipe, either directly or
        /// through one SPLIT-POINT instance whose other connectors lead to a pipe. The type name is
        /// compared case-insensitively. Reference and MasterSurface entries are ignored, and a
        /// chain of two split points is not followed.
        /// </summary>
        private static bool IsConnectedToPipe(Connector connector)
        {
            if (connector == null) return false;
            foreach (Connector c in connector.AllRefs)
            {
                if (c.ConnectorType == ConnectorType.Reference || c.ConnectorType == ConnectorType.MasterSurface)
                    continue;

                if(!c.IsConnected) 
                    continue;

                Element o = c.Owner;
                if (o is Pipe) return true;

                // SPLIT-POINT dazwischen: über die anderen Connectoren des Split-Points weitersuchen.
                if (o is FamilyInstance fi && fi.Symbol != null && fi.Symbol.Name.Equals("SPLIT-POINT", StringComparison.OrdinalIgnoreCase))
                {
                    var subConns = fi.MEPModel?.ConnectorManager?.Connectors;
                    if (subConns == null)
                        continue;

                    foreach (Connector splitConn in subConns)
                    {
                        // Skips the split point connector that was reached from the original
                        // connector, matched by connector Id.
                        if (splitConn.Id == c.Id) continue;
                        foreach (Connector splitRef in splitConn.AllRefs)
                        {
                            if (!splitRef.IsConnected) continue;
                            if (splitRef.ConnectorType == ConnectorType.Reference ||
                                splitRef.ConnectorType == ConnectorType.MasterSurface)
                                continue;
                            if (splitRef.Owner is Pipe) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for pipes and for elements whose parsed SKEY has four characters ending in BW, WN
        /// or SW, the same weld types BuildWeld accepts. The SKEY read here is not passed through
        /// placeholder resolution.
        /// </summary>
        private static bool IsConnectedElementWeldTypeOrPipe(Element owner)
        {
            if (owner is Pipe)
            {
                return true;
            }
            else
            {
                var elementValues = ParameterHelper.ParseElementValuesToDictionary(owner);
                if (elementValues == null)
                    return false;

                if (!elementValues.TryGetValue("SKEY", out string skey))
                    return false;

                if (string.IsNullOrEmpty(skey) || skey.Length != 4)
                    return false;

                if (skey.EndsWith("BW") || skey.EndsWith("WN") || skey.EndsWith("SW"))
                    return true;

                return false;
            }
        }

        #endregion

        #region Enumeratoren

        // Unterscheide zwischen Warning, Error oder Okay.
        public enum ParsingErrorType
        {
            /// <summary>
            /// Per-element outcome. An Error keeps the element's block out of the file and lists it
            /// as failed in BuildPCF.
            /// </summary>
            Warning,
            Error,
            Okay
        }

        // Eindeutiger Punkte.
        public enum PointType
        {
            /// <summary>
            /// Selects the record FormatPoint prints; only END_POINT and BRANCH_POINT carry bore
            /// and end type.
            /// </summary>
            END_POINT = 1,
            CENTRE_POINT = 2,
            BRANCH_POINT = 3,
            CO_ORDS = 4
        }
        #endregion
    }
}
