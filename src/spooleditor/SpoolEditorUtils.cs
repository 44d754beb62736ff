/*
 * Builds and edits pipe spools in a Revit model, where each piping system is one spool and its
 * per-spool values live in one text parameter. GetAllSpools wraps every piping system,
 * LoadSpoolValues and ParseParameterString read the stored values into a fixed parameter template,
 * and WriteSpoolValues writes them back in the same format. SplitPipeConnection and
 * DeleteSplitPoint insert or remove a SPLIT-POINT family instance between two connected elements.
 * GetSubspools uses those split points to cut a spool into separately connected groups, and
 * GetMaxConnectorDeviation scores each group. The remaining methods handle picking and selection,
 * then reload the view model.
 */
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRONIX.ElementEditorFolder;
using static SOLRONIX.PCF_Builder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SOLRONIX
{
    /// <summary>
    /// Static helpers with no fields of their own; state is passed in as the document, the view
    /// model or the elements to work on.
    /// </summary>
    public class SpoolEditorUtils
    {
        /// <summary>
        /// Returns null only when there is no document or the active view id is invalid; otherwise
        /// a list, empty if the model has no piping systems.
        /// </summary>
        public static List<SpoolElement>? GetAllSpools(UIApplication uiapp)
        {
            var doc = uiapp.ActiveUIDocument.Document;
            ElementId viewId = uiapp.ActiveUIDocument.ActiveView.Id;

            // The view id is only checked for validity; the collector below spans the whole
            // document, not just the active view.
            if (doc == null || viewId == ElementId.InvalidElementId)
                return null;

            var result = new List<SpoolElement>();

            try
            {
                // Sorting by name ignoring case gives the spool list a stable order, for example
                // "cw-1" before "HW-2".
                var systems = new FilteredElementCollector(doc)
                    .OfClass(typeof(PipingSystem))
                    .Cast<PipingSystem>()
                    .OrderBy(ps => ps.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (systems.Count == 0)
                    return result;

                foreach (var system in systems)
                {
                    Logger.Write($"Try to add {system.Name} to current spool list", LogLevel.Info);
                    result.Add(new SpoolElement(system));
                }

                Logger.Write($"{systems.Count} Systems found in active view, {result.Count} Systems added to spool editor window", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
            // An exception while building a SpoolElement is logged and the spools added so far are
            // still returned, so a caller may get a partial list.
            return result;
        }

        /// <summary>
        /// Splits a spool into the groups of elements that stay connected once SPLIT-POINT
        /// instances are taken out, naming them spoolName-1, spoolName-2 and so on in discovery
        /// order.
        /// </summary>
        public static List<SubSpoolElement> GetSubspools(Document doc, ElementSet spoolElements, string spoolName)
        {
            List<SubSpoolElement> subSpoolElements = new List<SubSpoolElement>();
            HashSet<ElementId> visited = new HashSet<ElementId>();
            HashSet<ElementId> splitPointIds = new HashSet<ElementId>();

            // Split points are identified by their type name, so any family instance whose type is
            // called SPLIT-POINT acts as a cut in the graph.
            foreach (Element el in spoolElements)
            {
                if (el is FamilyInstance fi && fi.Symbol.Name == "SPLIT-POINT")
                {
                    splitPointIds.Add(el.Id);
                }
            }

            int counter = 1;

            foreach (Element element in spoolElements)
            {
                // Each unvisited, non-split element starts a new breadth-first search, so every
                // element ends up in exactly one group.
                if (visited.Contains(element.Id) || splitPointIds.Contains(element.Id))
                    continue;

                var subSpool = new SubSpoolElement
                {
                    Name = $"{spoolName}-{counter}"
                };

                Queue<Element> queue = new Queue<Element>();
                queue.Enqueue(element);

                while (queue.Count > 0)
                {
                    Element current = queue.Dequeue();

                    // The same element can be queued more than once before it is processed, so
                    // visited is checked again on dequeue.
                    if (visited.Contains(current.Id) || splitPointIds.Contains(current.Id))
                        continue;

                    subSpool.Elements.Insert(current);
                    visited.Add(current.Id);

                    // Elements without connectors still join the current group but cannot pull in
                    // neighbours.
                    ConnectorManager cm = GetConnectorManager(current);
                    if (cm == null)
                        continue;

                    foreach (Connector cXYZ in cm.Connectors)
                    {
                        foreach (Connector connectedConnector in cXYZ.AllRefs)
                        {
                            Element connectedElement = connectedConnector.Owner;

                            // Only neighbours that belong to this spool's element set are
                            // followed, so a connection into another system never merges groups
                            // across spools.
                            if (connectedElement != null &&
                                !visited.Contains(connectedElement.Id) &&
                                !splitPointIds.Contains(connectedElement.Id) &&
                                spoolElements.Contains(connectedElement))
                            {
                                queue.Enqueue(connectedElement);
                            }
                        }
                    }
                }

                // The counter only advances for groups that were actually added, keeping the
                // numbering gap-free.
                if (subSpool.Elements.Size > 0)
                {
                    subSpoolElements.Add(subSpool);
                    counter++;
                }
            }

            if (subSpoolElements.Count < 2) return new List<SubSpoolElement>(); // gibt dann nur den Hauptspool mit dem Elementen zurück

            // Wenn mehrere Subspools gefunden wurden, berechne die Maximale Abweichung
            foreach (var subspool in subSpoolElements)
            {
                // GetMaxConnectorDeviation returns millimetres, so MaxError is in millimetres as
                // well.
                subspool.MaxError = GetMaxConnectorDeviation(subspool.Elements);
            }

            return subSpoolElements;
        }

        /// <summary>
        /// Starts from a fixed template of rows, then overlays values stored on the piping system;
        /// rows whose Parameter begins with dashes are read-only separators for the grid.
        /// </summary>
        public static List<ParameterItem>? LoadSpoolValues(PipingSystem? system)
        {
            // The template fixes which rows exist and their order; stored entries with names not
            // in this list are ignored when overlaying.
            var parameters = new List<ParameterItem>
            {
                new ParameterItem { Parameter = "PIPELINE-REFERENCE", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "---- SPECS -----------------------", Value = "----------------------------------", IsEditable = false },
                new ParameterItem { Parameter = "PIPING-SPEC", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "TRACING-SPEC", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "INSULATION-SPEC", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "PAINTING-SPEC", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "MISC-SPEC1", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "---- MISC ------------------------", Value = "----------------------------------", IsEditable = false },
                new ParameterItem { Parameter = "REVISION", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "PROJECT-IDENTIFIER", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "AREA", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "NOMINAL-RATING", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "PIPELINE-TEMP", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "DESIGN-PRESSURE", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "OPERATING-PRESSURE", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "DESIGN-TEMPERATURE", Value = "", IsEditable = true },
                new ParameterItem { Parameter = "OPERATING-TEMPERATURE", Value = "", IsEditable = true }
            };

            try
            {
                // With no system the blank template is returned, so PIPELINE-REFERENCE stays empty
                // in that case.
                if (system == null) return parameters;

                // The stored text is read from the parameter with this GUID, the same one
                // WriteSpoolValues writes to.
                var id = new Guid("694c31e6-ada4-e59f-1ce8-300868ed53b2");
                var param = system.get_Parameter(id);

                // A missing parameter or one that is not a string returns the template untouched,
                // skipping the name fallback below.
                if (param == null || param.StorageType != StorageType.String) return parameters;

                string rawTextfield = param.AsString();
                if (!string.IsNullOrWhiteSpace(rawTextfield))
                {
                    var storedList = ParseParameterString(rawTextfield);
                    foreach (var param1 in parameters)
                    {
                        // Matching is exact and case-sensitive; the parser trims names, so the
                        // space after each "; " separator does not prevent a match.
                        var storedParam = storedList.FirstOrDefault(pv => pv.Parameter == param1.Parameter);
                        if (storedParam != null)
                        {
                            param1.Value = storedParam.Value;
                            param1.IsEditable = storedParam.IsEditable;
                        }
                    }
                }

                // Falls referenz noch nicht gesetzt, auf Systemnamen zurückfallen
                var refParam = parameters.FirstOrDefault(p => p.Parameter == "PIPELINE-REFERENCE");
                // Example: a system named "CW-100" with no stored reference shows "CW-100" as its
                // PIPELINE-REFERENCE.
                if (refParam != null && string.IsNullOrEmpty(refParam.Value))
                {
                    refParam.Value = system.Name;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return parameters;
            }

            return parameters;
        }

        /// <summary>
        /// Parses the "name, value, flag; name, value, flag" text written by WriteSpoolValues into
        /// rows; malformed entries are skipped rather than failing the whole string.
        /// </summary>
        private static List<ParameterItem> ParseParameterString(string parameterString)
        {
            var list = new List<ParameterItem>();

            try
            {
                // A semicolon inside a value would split that entry in two, because entries are
                // separated by ';' before commas are considered.
                var entries = parameterString.Split(';');

                foreach (var entry in entries)
                {
                    var parts = entry.Split(',');
                    // Entries with fewer than three comma parts, such as an empty entry after a
                    // trailing ';', are dropped.
                    if (parts.Length < 3) continue;

                    // Name vorne, Flag hinten; der Wert dazwischen darf Kommas enthalten (z. B. Dezimalkomma)
                    var param = parts[0].Trim();
                    // Example: "DESIGN-PRESSURE, 10,5, 1" splits into four parts, the middle two
                    // rejoin as "10,5", and the flag "1" makes it editable.
                    var value = string.Join(",", parts.Skip(1).Take(parts.Length - 2)).Trim();
                    // Any flag other than "1", including "0" or text, reads as not editable.
                    bool editable = parts[^1].Trim() == "1";

                    list.Add(new ParameterItem
                    {
                        Parameter = param,
                        Value = value,
                        IsEditable = editable
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            return list;
        }

        /// <summary>
        /// Serializes each spool's rows and stores them in its piping system's text parameter. The
        /// document is taken from the first spool's first element, so the list must hold at least
        /// one spool with at least one element.
        /// </summary>
        public static void WriteSpoolValues(List<SpoolElement> spoolElement)
        {
            Document doc = spoolElement.First().Elements.Cast<Element>().First().Document;
            var id = new Guid("694c31e6-ada4-e59f-1ce8-300868ed53b2");

            // Prüfen, ob bereits eine Transaktion aktiv ist
            bool isTransactionActive = !ParameterHelper.IsTransactionActive(doc);

            try
            {
                // The flag is true when no transaction is already open in the document; only then
                // is a new one created and committed, otherwise the writes join the open one and
                // trans stays null.
                using (Transaction trans = isTransactionActive ? new Transaction(doc, "Leitungsabschnitte anwenden") : null)
                {
                    if (isTransactionActive) trans.Start();

                    foreach (SpoolElement spool in spoolElement)
                    {
                        // The ", " and "; " separators match what ParseParameterString splits and
                        // trims, so values round-trip as long as they contain no semicolon.
                        string rawTextfield = string.Join("; ",
                            spool.Parameters.Select(entry =>
                                $"{entry.Parameter}, {entry.Value}, {(entry.IsEditable ? 1 : 0)}"));

                        Parameter param = spool.PipingSystem.get_Parameter(id);
                        // Unchanged text is skipped, so saving without edits makes no parameter
                        // changes.
                        if (param == null || param.StorageType != StorageType.String || param.AsString() == rawTextfield) continue;

                        param.Set(rawTextfield);
                    }

                    if (isTransactionActive) trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Lets the user pick one of the given split points, deletes it and connects the two pipe
        /// ends it joined, then reloads the view model.
        /// </summary>
        public static void DeleteSplitPoint(UIApplication uiapp, List<Element> availableSplitPoints, SpoolViewModel vm)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            try
            {
                Selection? sel = uidoc.Selection;
                // A null list gives an empty id list, so the filter then accepts nothing.
                var splitPointIds = availableSplitPoints?.Select(e => e.Id).ToList() ?? new List<ElementId>();
                var filter = new SelectionFilter(splitPointIds);

                // Cancelling the pick throws, which the catch below logs, so ReloadVM is not
                // reached in that case.
                Reference? selectedRef = sel.PickObject(ObjectType.Element, filter, "Wähle einen Split-Point aus.");
                Element? splitPointElement = uidoc.Document.GetElement(selectedRef.ElementId);
                if (splitPointElement == null) return;

                // As in WriteSpoolValues, true means no transaction is open and this method must
                // open and commit its own.
                bool isTransactionActive = !ParameterHelper.IsTransactionActive(uidoc.Document);

                using (Transaction transaction = isTransactionActive
                           ? new Transaction(uidoc.Document, "SOLRONIX - Remove Split Point")
                           : null)
                {
                    // Starten, wenn keine andere aktiv ist
                    if (isTransactionActive) transaction.Start();

                    // Connector abrufen
                    ConnectorManager splitPointConnectorManager = GetConnectorManager(splitPointElement);
                    if (splitPointConnectorManager == null) return;
                    List<Connector> connectorsExternal = new List<Connector>();

                    // Finde alle verbundenen Connectoren
                    foreach (Connector connector in splitPointConnectorManager.Connectors)
                    {
                        // Only End connectors on other elements that report being connected back
                        // to the split point count, so each neighbouring pipe end is found once
                        // from the split point's side.
                        if (connector.IsConnected)
                        {
                            foreach (Connector externalConnector in connector.AllRefs)
                            {
                                if (externalConnector.IsConnectedTo(connector) &&
                                    externalConnector.ConnectorType == ConnectorType.End)
                                {
                                    connectorsExternal.Add(externalConnector);
                                }
                            }
                        }
                    }

                    // Split-Point löschen nur wenn GENAU ZWEI Pipes verbunden sind
                    if (connectorsExternal.Count != 2) return;
                    // Deletion only happens when exactly two such ends were found; with more or
                    // fewer the method returns before any change and before reloading.
                    uidoc.Document.Delete(selectedRef.ElementId);

                    // Pipes neu verbinden
                    if (connectorsExternal.Count == 2)
                    {
                        // The two end connectors still belong to the neighbouring pipes after the
                        // split point is deleted, so they can be joined directly.
                        Connector conn1 = connectorsExternal[0];
                        Connector conn2 = connectorsExternal[1];

                        if (conn1 != null && conn2 != null)
                            conn1.ConnectTo(conn2);
                    }
                    // Commit happens only when this method opened the transaction; otherwise the
                    // caller's transaction holds the change.
                    if (isTransactionActive) transaction.Commit();
                }
                // Reloading after the transaction lets the view model rebuild spools and subspools
                // with the split point gone.
                vm.ReloadVM(uiapp);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Inserts a split point between two picked, directly connected elements: disconnect them,
        /// place and rotate the family at the joint, match its diameter and connect it to both
        /// ends, all grouped into one undo step.
        /// </summary>
        public static void SplitPipeConnection(UIApplication uiapp, Document doc, List<Element> allowedElements, SpoolViewModel vm)
        {
            try
            {
                Selection sel = uiapp.ActiveUIDocument.Selection;
                var selectableIds = allowedElements?.Select(e => e.Id).ToList() ?? new List<ElementId>();
                var filter = new SelectionFilter(selectableIds);
                // Both picks use the same filter, so only elements from allowedElements can be
                // chosen.
                Reference pipe1Ref = sel.PickObject(ObjectType.Element, filter, "Wählen Sie das erste Rohrleitungselement.");
                Reference pipe2Ref = sel.PickObject(ObjectType.Element, filter, "Wählen Sie das zweite Rohrleitungselement.");

                Element pipe1 = doc.GetElement(pipe1Ref);
                Element pipe2 = doc.GetElement(pipe2Ref);

                // Prüfen, ob die gleichen Elemente gewählt werden
                if (pipe1.Id == pipe2.Id)
                {
                    // Picking the same element twice shows an error dialog and stops before any
                    // change.
                    WorkingView.CreateTaskDialogWithResult(ParsingErrorType.Error, "Gleiche Elemente", "Bitte unterschiedliche Elemente wählen.", false, "Mehr Infos hier", "https://vendor.example/kontakt/");
                    return;
                }
                ConnectorManager cMan1 = GetConnectorManager(pipe1);
                ConnectorManager cMan2 = GetConnectorManager(pipe2);

                if (cMan1 == null || cMan2 == null) return;

                Connector conn1 = null;
                Connector conn2 = null;

                // Looks for the End connector pair that joins the two elements; the first matching
                // pair is used and both loops stop.
                foreach (Connector c1 in cMan1.Connectors)
                {
                    foreach (Connector c2 in cMan2.Connectors)
                    {
                        if (c1.IsConnectedTo(c2) &&
                            c1.ConnectorType == ConnectorType.End &&
                            c2.ConnectorType == ConnectorType.End)
                        {
                            conn1 = c1;
                            conn2 = c2;
                            if (conn1 != null && conn2 != null) break;
                        }
                    }
                    if (conn1 != null && conn2 != null) break;
                }

                // Sicherheitsprüfung, falls Verbindung nicht gefunden wird
                if (conn1 == null)
                {
                    WorkingView.CreateTaskDialogWithResult(ParsingErrorType.Error, "Nicht verbunden", "Bitte 2 miteinander verbundene Elemente wählen", false, "Mehr Infos hier", "https://vendor.example/kontakt/");
                    return;
                }

                if (conn1 == null || conn2 == null) return;

                // The group holds the family load, the placement, the rotation and the
                // reconnection, so a failure in any later step can roll the whole series back.
                using (TransactionGroup tg = new TransactionGroup(doc, "SOLRONIX - Add Split Point"))
                {
                    tg.Start();
                    Logger.Write("TransactionGroup gestartet.", LogLevel.Debug);

                    // This may load the family through its own transaction, which is allowed
                    // inside the group.
                    FamilySymbol splitPointSymbol = GetOrLoadSplitPointFamily(doc);
                    if (splitPointSymbol == null)
                    {
                        Logger.Write("Fehler: FamilySymbol konnte nicht geladen werden.", LogLevel.Error);
                        tg.RollBack();
                        return;
                    }

                    FamilyInstance splitPointFamilyInstance = null;

                    try
                    {
                        // The first transaction activates the symbol, breaks the joint and places
                        // the instance; the later steps need the committed instance and its
                        // connectors.
                        using (Transaction tr = new Transaction(doc, "Split Pipe Connection"))
                        {
                            tr.Start();
                            Logger.Write("Transaktion 1 gestartet.", LogLevel.Debug);

                            // An inactive symbol must be activated before instances can be
                            // created; Regenerate makes the change take effect first.
                            if (!splitPointSymbol.IsActive)
                            {
                                splitPointSymbol.Activate();
                                doc.Regenerate();
                            }

                            // The position is read after disconnecting; the connector origin is
                            // the joint point where both pipe ends met.
                            conn1.DisconnectFrom(conn2);
                            XYZ position = conn1.Origin;
                            // Placed as a non-structural point-based instance at the joint, in the
                            // family's default orientation, which AdjustSplitPointRotation then
                            // corrects.
                            splitPointFamilyInstance = doc.Create.NewFamilyInstance(position, splitPointSymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                            tr.Commit();
                            Logger.Write("Transaktion 1 erfolgreich abgeschlossen.", LogLevel.Debug);
                        }


                        if (splitPointFamilyInstance != null)
                        {
                            // Rotation runs in its own transaction inside the group, after
                            // placement is committed.
                            AdjustSplitPointRotation(conn1, splitPointFamilyInstance);

                            var splitCons = splitPointFamilyInstance.MEPModel.ConnectorManager.Connectors
                                .Cast<Connector>()
                                .ToArray();

                            // Throwing here is caught below and rolls back the whole group,
                            // removing the placed instance.
                            if (splitCons.Length != 2)
                                throw new Exception("Split-Point hat nicht genau 2 Connectoren.");

                            var z0 = splitCons[0].CoordinateSystem.BasisZ.Normalize();
                            var z1 = splitCons[1].CoordinateSystem.BasisZ.Normalize();

                            Connector splitMain, splitOther;

                            // The split connector facing conn1 points opposite to conn1's Z axis;
                            // that one becomes splitMain and the other goes to conn2. If neither
                            // matches, index 1 is taken as main.
                            if (z0.IsAlmostEqualTo(-conn1.CoordinateSystem.BasisZ))
                            {
                                splitMain = splitCons[0];
                                splitOther = splitCons[1];
                            }
                            else
                            {
                                splitMain = splitCons[1];
                                splitOther = splitCons[0];
                            }

                            using (Transaction tr2 = new Transaction(doc, "Reconnect Pipes"))
                            {
                                tr2.Start();
                                Logger.Write("Transaktion 2 gestartet.", LogLevel.Debug);
                                // The family's diameter parameter is found by value: any writable
                                // double parameter equal to the split connector's current diameter
                                // within 0.0001 ft.
                                double targetDiameter = splitMain.Radius * 2.0;

                                Parameter diameterParam = null;
                                Parameter exteriorDiameterParam = splitPointFamilyInstance.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);

                                // The first writable double parameter within tolerance wins, so
                                // another parameter with the same value could be picked instead of
                                // the diameter.
                                foreach (Parameter p in splitPointFamilyInstance.Parameters)
                                {
                                    if (p.StorageType == StorageType.Double)
                                    {
                                        double pVal = p.AsDouble();
                                        // Toleranz von 0.0001 ft ~ 0.03mm für bessere Sicherheit
                                        if (Math.Abs(pVal - targetDiameter) < 0.0001 && !p.IsReadOnly)
                                        {
                                            diameterParam = p;
                                            break;
                                        }
                                    }
                                }

                                if (diameterParam != null)
                                {
                                    // Example: conn1 with radius 0.0833 ft sets the found
                                    // parameter to 0.1667 ft, matching the pipe size; if none was
                                    // found the split point keeps its default size.
                                    diameterParam.Set(conn1.Radius * 2);
                                }

                                // splitMain joins the first picked element's end and splitOther
                                // the second's, restoring the run through the split point.
                                splitMain.ConnectTo(conn1);
                                splitOther.ConnectTo(conn2);

                                tr2.Commit();
                                Logger.Write("Transaktion 2 erfolgreich abgeschlossen.", LogLevel.Debug);
                            }
                        }

                        // Assimilate merges all inner transactions into one undo entry named after
                        // the group.
                        tg.Assimilate();
                        Logger.Write("TransactionGroup erfolgreich abgeschlossen.", LogLevel.Debug);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Error);
                        // Any failure after the group started undoes the disconnect, placement and
                        // rotation together.
                        tg.RollBack();
                        Logger.Write("TransactionGroup zurückgesetzt.", LogLevel.Warning);
                    }
                }
                // Called after commit or rollback alike, so the view model always reflects the
                // document's current state.
                vm.ReloadVM(uiapp);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Rotates a two-connector split point about the joint so its through axis lines up with
        /// the pipe connector's Z axis.
        /// </summary>
        private static void AdjustSplitPointRotation(Connector originalConnector, FamilyInstance splitPoint)
        {
            if (splitPoint == null || originalConnector == null) return;

            Autodesk.Revit.DB.Transform connectorCoordinateSystem = originalConnector.CoordinateSystem;
            if (connectorCoordinateSystem == null) return;

            XYZ connectorZAxis = connectorCoordinateSystem.BasisZ.Normalize();
            XYZ rotationCenter = originalConnector.Origin;

            MEPModel mepModel = splitPoint.MEPModel;
            if (mepModel == null) return;

            var splitPointConnectors = mepModel.ConnectorManager.Connectors;
            // Only families with exactly two connectors pointing in opposite directions are
            // treated as an inline fitting; anything else is left as placed.
            if (splitPointConnectors.Size != 2) return;

            Connector[] connectorsArray = splitPointConnectors.Cast<Connector>().ToArray();
            XYZ splitConnector1Z = connectorsArray[0].CoordinateSystem.BasisZ.Normalize();
            XYZ splitConnector2Z = connectorsArray[1].CoordinateSystem.BasisZ.Normalize();

            XYZ rotationAxis;
            if (splitConnector1Z.IsAlmostEqualTo(-splitConnector2Z))
            {
                rotationAxis = splitConnector1Z;
            }
            else
            {
                return;
            }

            // Rotating around the cross product by the angle between the axes turns the split axis
            // onto the connector axis; e.g. split axis (1,0,0) and connector Z (0,1,0) give axis
            // (0,0,1) and angle π/2, a 90° turn about the vertical.
            XYZ rotationVector = rotationAxis.CrossProduct(connectorZAxis).Normalize();
            // The dot product can drift just past 1 or below −1 through rounding, which makes Acos
            // return NaN; the check below skips rotation in that case.
            double rotationAngle = Math.Acos(rotationAxis.DotProduct(connectorZAxis));

            // A zero-length rotation vector means the axes are parallel or opposite; no rotation
            // is applied then, and a two-ended split point still sits on the line.
            if (!rotationVector.IsZeroLength() && !double.IsNaN(rotationAngle))
            {
                using (Transaction trans = new Transaction(splitPoint.Document, "Drehe SplitPoint"))
                {
                    trans.Start();
                    // The unbound line through the connector origin keeps the joint point fixed
                    // while the instance turns.
                    Autodesk.Revit.DB.Line rotationAxisLine = Autodesk.Revit.DB.Line.CreateUnbound(rotationCenter, rotationVector);
                    splitPoint.Location.Rotate(rotationAxisLine, rotationAngle);
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Pipes and other MEP curves carry connectors directly, while fittings and accessories
        /// expose them through their MEPModel; any other element yields null and callers skip it.
        /// </summary>
        private static ConnectorManager GetConnectorManager(Element element)
        {
            if (element is MEPCurve mepCurve)
            {
                return mepCurve.ConnectorManager;
            }
            else if (element is FamilyInstance familyInstance && familyInstance.MEPModel != null)
            {
                return familyInstance.MEPModel.ConnectorManager;
            }
            return null;
        }

        /// <summary>
        /// Returns the split point type, loading the family first if needed: use the family already
        /// in the document, else the .rfa in the families subfolder, extracting the embedded copy
        /// there if the file is missing.
        /// </summary>
        public static FamilySymbol GetOrLoadSplitPointFamily(Document doc)
        {
            try
            {
                string familyName = "SPLIT-POINT";
                var familyFileName = $"SPLIT-POINT.rfa";
                // The file path is built up front but only used when the family is not already
                // loaded.
                string filePath = Path.Combine(FileManager.Instance.BaseFolder, "families", familyFileName);
                // Prüfen, ob die Familie bereits im Dokument ist
                Family loadedFamily = new FilteredElementCollector(doc)
                       .OfClass(typeof(Family))
                       .Cast<Family>()
                       .FirstOrDefault(f => f.Name == familyName);

                // A family already in the document is matched by exact name and used as-is,
                // without reloading from disk.
                if (loadedFamily != null)
                {
                    Logger.Write($"Familie '{familyName}' bereits im Dokument vorhanden.", LogLevel.Info);
                }
                else
                {
                    // Prüfen, ob die Datei existiert, falls nicht wird die eingebettete Ressource genutzt
                    if (!File.Exists(filePath))
                    {
                        Logger.Write($"Familien-Datei nicht gefunden: {filePath}. Extrahiere eingebettete Ressource...", LogLevel.Warning);
                        // If extraction fails no file is written, and the load below then fails
                        // and returns null.
                        ExtractAndSaveResource(filePath);
                    }

                    // Familie laden
                    loadedFamily = LoadFamily(doc, filePath);
                    // A failed load returns null, which SplitPipeConnection treats as a reason to
                    // roll back its group.
                    if (loadedFamily == null)
                    {
                        Logger.Write($"Fehler beim Laden der Familie '{familyName}' aus {filePath}.", LogLevel.Error);
                        return null;
                    }
                }

                // Hole das FamilySymbol (typ) der Familie
                var familySymbol = loadedFamily.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .FirstOrDefault();

                // The first type id the family returns is used, so a family with several types
                // always gives that one.
                if (familySymbol == null)
                {
                    Logger.Write($"Kein FamilySymbol für '{familyName}' gefunden.", LogLevel.Error);
                    return null;
                }

                Logger.Write($"FamilySymbol für '{familyName}' erfolgreich geladen.", LogLevel.Info);
                return familySymbol;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Loads the family in its own transaction; the transaction is committed whether or not the
        /// load succeeded.
        /// </summary>
        private static Family LoadFamily(Document doc, string familyPath)
        {
            try
            {
                using (Transaction trans = new Transaction(doc, "Familie laden"))
                {
                    trans.Start();
                    // The out parameter is only used after success is confirmed, so a failed load
                    // never touches family.Name.
                    bool success = doc.LoadFamily(familyPath, out Family family);
                    trans.Commit();

                    if (success)
                    {
                        Logger.Write($"Familie erfolgreich geladen: {family.Name}", LogLevel.Info);
                        return family;
                    }
                    else
                    {
                        Logger.Write($"Familie konnte nicht geladen werden: {familyPath}", LogLevel.Error);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Copies the embedded SPLIT-POINT family for the current version number to outputPath,
        /// creating the folder if needed; failures are only logged.
        /// </summary>
        private static void ExtractAndSaveResource(string outputPath)
        {
            // The resource name embeds the version number, so each supported version needs its own
            // embedded family under that name.
            var resourcePath = $"SOLRONIX.resources.families._{FileManager.Instance.VersionNumber}.SPLIT-POINT.rfa";
            try
            {
                // Das Ausgabeverzeichnis prüfen und ggf. erstellen
                string directory = Path.GetDirectoryName(outputPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Logger.Write($"Verzeichnis erstellt: {directory}", LogLevel.Debug);
                }

                var assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        // FileMode.Create overwrites any existing file at the path.
                        using (FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fileStream);
                        }
                        Logger.Write($"Datei erfolgreich gespeichert: {outputPath}", LogLevel.Info);
                    }
                    else
                    {
                        // A missing resource is logged and nothing is written.
                        Logger.Write($"Ressource '{resourcePath}' nicht gefunden.", LogLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns the largest gap in millimetres between connected connector origins inside one
        /// element set, and refreshes the document's list of deviating elements for that set.
        /// </summary>
        public static double GetMaxConnectorDeviation(ElementSet elementSet)
        {
            double maxDeviation = 0.0;

            try
            {
                if (elementSet == null || elementSet.IsEmpty)
                {
                    Logger.Write("ElementSet is null or empty.", LogLevel.Warning);
                    return 0.0;
                }

                // The document is taken from the first non-null element, so every element in the
                // set is assumed to belong to the same document.
                Document documentName = null;
                foreach (Element elem in elementSet)
                {
                    documentName = elem?.Document;
                    if (documentName != null)
                    {
                        break;
                    }
                }

                if (documentName == null)
                {
                    Logger.Write("Could not resolve Document from ElementSet.", LogLevel.Warning);
                    return 0.0;
                }

                // WorkingView -> Deviating Elements
                string docKey = WorkingView.GetDocKey(documentName);
                // Without a document key the method returns 0 before scanning, and the deviating
                // list is left unchanged.
                if (string.IsNullOrEmpty(docKey))
                {
                    Logger.Write("Document key not available.", LogLevel.Warning);
                    return 0.0;
                }

                // A missing entry only logs a warning: the maximum is still computed, but the
                // deviating list update below is skipped.
                if (!WorkingView.DocInfos.TryGetValue(docKey, out DocumentInformation storedInfo) || storedInfo == null)
                {
                    Logger.Write($"No DocumentInformation found for key '{docKey}'.", LogLevel.Warning);
                }

                HashSet<Autodesk.Revit.DB.ElementId> deviatingIds = new HashSet<Autodesk.Revit.DB.ElementId>();

                // Eine Liste der Elemente erstellen, um zu prüfen, ob die verbundenen Elemente in dieser SpoolGruppe liegen
                HashSet<Autodesk.Revit.DB.ElementId> elementInSpoolIds = new HashSet<Autodesk.Revit.DB.ElementId>();
                // Connections are only measured between members of the set, so gaps to elements
                // outside the spool or subspool are ignored.
                foreach (Element element in elementSet)
                {
                    if (element != null)
                        elementInSpoolIds.Add(element.Id);
                }

                // Each joint is reached from both of its elements; the same distance is measured
                // twice, which leaves the maximum unchanged.
                foreach (Element elem in elementSet)
                {
                    if (elem == null) continue;
                    ConnectorManager connectors = GetConnectorManager(elem);
                    if (connectors == null)
                    {
                        Logger.Write($"No ConnectorManager found for element {elem.Id}.", LogLevel.Debug);
                        continue;
                    }

                    ConnectorSet localConnectorsSet = connectors.Connectors;
                    if (localConnectorsSet == null)
                    {
                        continue;
                    }

                    foreach (Connector localConnector in localConnectorsSet)
                    {
                        if (localConnector == null || !localConnector.IsConnected) // Nur berücksichtigen wenn das Connector verbunden ist
                        {
                            continue;
                        }

                        // Only End and Curve connectors are measured on either side, so other
                        // connector kinds never add a deviation.
                        if (localConnector.ConnectorType != ConnectorType.Curve && localConnector.ConnectorType != ConnectorType.End) continue;

                        ConnectorSet refs = localConnector.AllRefs;
                        foreach (Connector other in refs)
                        {
                            if (other == null) continue;
                            // Owner checks below also skip another connector of the same element,
                            // so no element is measured against itself.
                            if (other == localConnector) continue; // skip self

                            if (other.ConnectorType != ConnectorType.Curve && other.ConnectorType != ConnectorType.End) continue;

                            // Nur wenn anderes Element selbst im Spool ist
                            Element owner = other.Owner;
                            if (owner == null || !elementInSpoolIds.Contains(owner.Id))
                                continue;

                            if (elem.Id == owner.Id)
                                continue; // skip self

                            // Berechne den Abstand der verbundenen Connectoren, zwei Connectoren können innerhalb eine Spools liegen,
                            // aus dem Grund muss auch in vorhandene Subspools geprüft werden
                            double distance = localConnector.Origin.DistanceTo(other.Origin);
                            // Gaps beyond the global tolerance mark both elements as deviating;
                            // smaller gaps still count toward the maximum.
                            if (distance > Globals.XYZTolerance)
                            {
                                deviatingIds.Add(elem.Id);
                                deviatingIds.Add(owner.Id);
                                Logger.Write($"Connector deviation exceeds tolerance ({(distance * 304.8):0.##} mm) between Element {elem.Id} and {owner.Id}.", LogLevel.Debug);
                            }

                            // Gaps within tolerance still raise the maximum, so the result can be
                            // above 0 even with no deviating elements.
                            if (distance > maxDeviation)
                            {
                                maxDeviation = distance;
                                Logger.Write($"New maximum deviation: {(distance * 304.8):0.##} mm (between Element {elem.Id} and {owner.Id})", LogLevel.Debug);
                            }
                        }
                    }
                }

                // Elemente aus Subspool entfernen, wenn keine Abweichung mehr (zuerst alle Subspool Elemente entfernen und dann neu hinzufügen falls nötig)
                if (storedInfo != null)
                {
                    // All of this set's elements are removed first and the deviating ones added
                    // back, so elements whose gap was closed drop off the list.
                    foreach (Element elem in elementSet)
                    {
                        storedInfo.DeviatingElements.Remove(elem.Id);
                    }

                    // Gefundene Abweichenden Conectoren der Elemente hinzufügen
                    foreach (Autodesk.Revit.DB.ElementId devId in deviatingIds)
                    {
                        // Add returns false for ids already present, so only newly added ids are
                        // logged.
                        if (storedInfo.DeviatingElements.Add(devId))
                        {
                            Logger.Write($"Element {devId} added to deviating elements (exceeds tolerance).", LogLevel.Debug);
                        }
                    }
                }

                // Revit distances are in feet; 304.8 converts to millimetres, e.g. 0.01 ft gives
                // 3.048 mm.
                double maxDeviationMM = maxDeviation * 304.8;
                Logger.Write($"Maximum connector deviation in set: {maxDeviationMM:0.##} mm", LogLevel.Info);
                return maxDeviationMM;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return 0.0;
            }
        }

        /// <summary>
        /// Lets the user pick any element belonging to a listed spool and selects its subspool in
        /// the view model, or the spool itself when the element is in no subspool.
        /// </summary>
        public static void ExecutePickElement(UIApplication uiapp, SpoolViewModel vm)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                HashSet<Autodesk.Revit.DB.ElementId> elementIds = new HashSet<Autodesk.Revit.DB.ElementId>();
                Dictionary<Autodesk.Revit.DB.ElementId, SpoolElement> elementToSpoolMap = new Dictionary<Autodesk.Revit.DB.ElementId, SpoolElement>();
                Dictionary<Autodesk.Revit.DB.ElementId, SubSpoolElement> elementToSubSpoolMap = new Dictionary<Autodesk.Revit.DB.ElementId, SubSpoolElement>();

                // Subspool elements also map to their parent spool, so the fallback below still
                // finds a spool for them.
                foreach (var spool in vm.SpoolElements)
                {
                    foreach (Element el in spool.Elements)
                    {
                        elementIds.Add(el.Id);
                        elementToSpoolMap[el.Id] = spool;
                    }

                    // When an element appears in both a spool and one of its subspools, the
                    // subspool mapping is the one used below.
                    foreach (var subspool in spool.SubSpools)
                    {
                        foreach (Element el in subspool.Elements)
                        {
                            elementIds.Add(el.Id);
                            elementToSpoolMap[el.Id] = spool;
                            elementToSubSpoolMap[el.Id] = subspool;
                        }
                    }
                }

                // The filter only allows ids collected above, so elements outside every spool
                // cannot be picked.
                Reference? selectedRef = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new SelectionFilter(elementIds),
                    "Wähle ein Spool- oder SubSpool-Element");

                if (selectedRef == null) return;

                ElementId selectedId = selectedRef.ElementId;

                // The subspool lookup is checked first, so a click on a subspool element selects
                // the subspool rather than the whole spool.
                SubSpoolElement selectedSubspool = elementToSubSpoolMap.ContainsKey(selectedId)
                    ? elementToSubSpoolMap[selectedId]
                    : null;

                SpoolElement selectedSpool = elementToSpoolMap.ContainsKey(selectedId)
                    ? elementToSpoolMap[selectedId]
                    : null;

                // The view model's selected item can hold either type; the spool is only used when
                // no subspool matched.
                if (selectedSubspool != null)
                {
                    vm.SelectedSpoolElement = selectedSubspool;
                    Logger.Write($"SubSpool ausgewählt: {selectedSubspool.Name}", LogLevel.Info);
                }
                else if (selectedSpool != null)
                {
                    vm.SelectedSpoolElement = selectedSpool;
                    Logger.Write($"Spool ausgewählt: {selectedSpool.Name}", LogLevel.Info);
                }
                else
                {
                    Logger.Write($"Kein zugeordnetes SpoolElement gefunden.", LogLevel.Warning);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling the pick is logged at debug level and makes no change.
                Logger.Write("Benutzerauswahl abgebrochen.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Replaces the current Revit selection with the given elements; null entries are dropped
        /// and nothing happens when none remain.
        /// </summary>
        public static void ExecuteAddElementsToSelection(UIApplication uiapp, IList<Element> elements)
        {
            if (uiapp == null)
            {
                Logger.Write("UIApplication ist null", LogLevel.Error);
                return;
            }

            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null)
            {
                Logger.Write("ActiveUIDocument ist null", LogLevel.Error);
                return;
            }

            // Ids are collected before the try, so the selection call only runs with at least one
            // id.
            var ids = elements.Where(e => e != null).Select(e => e.Id).ToList();
            if (ids.Count == 0)
            {
                Logger.Write("Keine gültigen Elemente zum Auswählen gefunden.", LogLevel.Warning);
                return;
            }

            try
            {
                // SetElementIds replaces any existing selection rather than adding to it.
                uidoc.Selection.SetElementIds(ids);
                Logger.Write($"Ausgewählt: {ids.Count} Elemente.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }
    }
}
