using Autodesk.Revit.DB;
using static SOLRONIX.PCF_Builder;
using System.Runtime.InteropServices;

namespace SOLRONIX
{
    /// <summary>
    /// Static utility class for reading parameter values from Revit elements with placeholder resolution.
    /// Supports nested placeholders [ParamName] by recursively looking up and resolving parameter values.
    /// </summary>
    public static class ParameterHelper
    {
        public static bool IsTransactionActive(Document doc)
        {
            if (doc == null) return false;

            try
            {
                // Temporäre Transaktion testen – wird sofort wieder verworfen
                using (SubTransaction t = new SubTransaction(doc))
                {
                    t.Start();
                    t.RollBack(); // WICHTIG: kein Write
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }


        public static SharedParameterElement? GetSharedParameterElementFromGuid(Document doc, Guid guid)
        {
            var sharedParams = new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>();

            return sharedParams.FirstOrDefault(sp => sp.GuidValue == guid);
        }

        /// <summary>
        /// Get parameter by name from element or from its type (direct lookup only, no semicolon parsing).
        /// </summary>
        /// <param name="element">The element to search in.</param>
        /// <param name="parameterName">Parameter name to search for.</param>
        /// <returns>The parameter if found, null otherwise.</returns>
        public static Parameter? GetParameterFromElementByName(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return null;
            }

            Element typeElement = element.Document.GetElement(element.GetTypeId());
            if (typeElement != null)
            {
                IList<Parameter>? instanceParams = typeElement.GetParameters(parameterName);

                Parameter? parameter = instanceParams?.FirstOrDefault();

                if (parameter != null)
                {
                    return parameter;         // Found parameter in Type
                }
            }

            // NOT found in type -> check instance
            IList<Parameter> instParams = element.GetParameters(parameterName);

            Parameter? instanceParameter = instParams?.FirstOrDefault();

            if (instanceParameter != null)
            {
                return instanceParameter;            // Found parameter in Instance
            }

            return null;
        }

        private static string GetParameterValueAsString(Parameter param)
        {
            switch (param.StorageType)
            {
                case StorageType.String:
                    return param.AsString() ?? string.Empty;

                case StorageType.Integer:
                    return param.AsInteger().ToString();

                case StorageType.Double:
                    return param.AsValueString(); // nicht AsDouble(), da AsValueString die Dezimalstellen nach Revit-Setting liefert

                case StorageType.ElementId:
                    return VersionSaveRevitHelper.GetElementId(param).ToString();

                default:
                    return string.Empty;
            }
        }

        public static string GetParameterValueWithResolvedPlaceholders(Element element, string rawValue)
        {
            if (rawValue == null || string.IsNullOrEmpty(rawValue)) return string.Empty;

            var visited = new HashSet<string>();
            return ResolvePlaceholders(element, rawValue, visited);
        }

        private static string ResolvePlaceholders(Element element, string input, HashSet<string> visited)
        {
            var regex = new System.Text.RegularExpressions.Regex(@"\[(.*?)\]");

            return regex.Replace(input, match =>
            {
                string paramName = match.Groups[1].Value;

                if (visited.Contains(paramName))
                {
                    return $"[CIRCULAR REFERENCE: {paramName}]";
                }

                visited.Add(paramName);
                var param = GetParameterFromElementByName(element, paramName);
                if (param == null)
                {
                    visited.Remove(paramName);
                    return match.Value;
                }

                string resolved = GetParameterValueAsString(param);

                // rekursive Auflösung, da der referenzierte Wert selbst wieder Platzhalter enthalten kann
                string nestedResolved = ResolvePlaceholders(element, resolved, visited);

                visited.Remove(paramName);  
                return nestedResolved;
            });
        }

        /// <summary>
        /// Returns the current value of a ProjectInfo parameter found by GUID.
        /// Works for both Shared Parameters and Project Parameters.
        /// </summary>
        /// <param name="doc">The Revit Document.</param>
        /// <param name="parameterGuid">The GUID of the parameter.</param>
        /// <returns>The parameter value as int, double, string or ElementId; null if not found or empty.</returns>
        public static object? GetProjectParameterValueByGuid(Document doc, Guid parameterGuid)
        {
            ProjectInfo projectInfo = doc.ProjectInformation;
            if (projectInfo == null) return null;

            Parameter param = projectInfo.get_Parameter(parameterGuid);

            if (param == null || !param.HasValue) return null;

            switch (param.StorageType)
            {
                case StorageType.Integer: return param.AsInteger();
                case StorageType.Double: return param.AsDouble();
                case StorageType.String: return param.AsString();
                case StorageType.ElementId: return param.AsElementId();
                default: return null;
            }
        }

        /// <summary>
        /// Returns the current value of an element parameter found by GUID.
        /// Works for both Shared Parameters and Project Parameters on Elements.
        /// </summary>
        /// <param name="element">The Revit Element.</param>
        /// <param name="parameterGuid">The GUID of the parameter.</param>
        /// <returns>The parameter value as int, double, string or ElementId; null if not found or empty.</returns>
        public static object? GetElementParameterValueByGuid(Element element, Guid parameterGuid)
        {
            if (element == null) return null;

            Parameter param = element.get_Parameter(parameterGuid);

            if (param == null || !param.HasValue) return null;

            switch (param.StorageType)
            {
                case StorageType.Integer: return param.AsInteger();
                case StorageType.Double: return param.AsDouble();
                case StorageType.String: return param.AsString();
                case StorageType.ElementId: return param.AsElementId();
                default: return null;
            }
        }

        /// <summary>
        /// Sets a parameter value on an element, handling transactions gracefully.
        /// </summary>
        /// <param name="doc">The Revit Document.</param>
        /// <param name="element">The target element.</param>
        /// <param name="parameterGuid">The GUID of the parameter.</param>
        /// <param name="value">The new value (string, int, double, bool for bools?).</param>
        public static bool SetElementParameterValueByGuid(Document doc, Element element, Guid parameterGuid, object value)
        {
            if (element == null || doc == null) return false;

            // 0. Check Transaction & Equality
            bool isTransactionActive = !IsTransactionActive(doc);
            bool changed = false;

            // Get Current Value
            object? currentValue = GetElementParameterValueByGuid(element, parameterGuid);

            // Compare
            bool needsUpdate = false;
            if (currentValue == null && value != null) needsUpdate = true;
            else if (currentValue != null && value == null) needsUpdate = true;
            else if (currentValue is ElementId idCurrent && value is ElementId idNew)
            {
                needsUpdate = idCurrent != idNew;
            }
            else if (currentValue is double dCurrent && value is double dNew)
            {
                needsUpdate = !dCurrent.Equals(dNew);
            }
            else if (currentValue is int iCurrent && value is int iNew)
            {
                needsUpdate = iCurrent != iNew;
            }
            else if (currentValue is string sCurrent && value is string sNew)
            {
                needsUpdate = !string.Equals(sCurrent, sNew ?? string.Empty);
            }
            else if (currentValue != null && !currentValue.Equals(value))
            {
                needsUpdate = true;
            }

            // Optimization: If no change, return false immediately
            if (!needsUpdate)
            {
                return false;
            }

            using (Transaction? t = isTransactionActive ? new Transaction(doc, "Set Parameter Value") : null)
            {
                if (isTransactionActive)
                    t.Start();

                Parameter? param = element.get_Parameter(parameterGuid);
                if (param == null)
                {
                    Logger.Write($"Parameter mit GUID {parameterGuid} nicht gefunden für Element {element.Id}", LogLevel.Error);
                }
                else if (param.IsReadOnly)
                {
                    Logger.Write($"Parameter mit GUID {parameterGuid} für Element {element.Id} ist schreibgeschützt.", LogLevel.Warning);
                }
                else
                {
                    switch (param.StorageType)
                    {
                        case StorageType.String:
                            param.Set(value as string ?? string.Empty);
                            changed = true;
                            break;
                        case StorageType.Integer:
                            if (value is int iVal)
                            {
                                param.Set(iVal);
                                changed = true;
                            }
                            else if (value is bool bVal)
                            {
                                param.Set(bVal ? 1 : 0);
                                changed = true;
                            }
                            else
                            {
                                Logger.Write($"Ungültiger Wert für Integer-Parameter: {value}", LogLevel.Warning);
                            }
                            break;
                        case StorageType.Double:
                            if (value is double dVal)
                            {
                                param.Set(dVal);
                                changed = true;
                            }
                            else
                            {
                                Logger.Write($"Ungültiger Wert für Double-Parameter: {value}", LogLevel.Warning);
                            }
                            break;
                        case StorageType.ElementId:
                            if (value is ElementId eId)
                            {
                                param.Set(eId);
                                changed = true;
                            }
                            else if (value is int idVal)
                            {
                                param.Set(new ElementId((long)idVal));
                                changed = true;
                            }
                            else
                            {
                                Logger.Write($"Ungültiger Wert für ElementId-Parameter: {value}", LogLevel.Warning);
                            }
                            break;
                    }
                }

                if (isTransactionActive)
                {
                    if (changed)
                        t.Commit();
                    else
                        t.RollBack();
                }
            }
            return changed;
        }


        public static void WriteParsingResultsToElements(List<ParsingResult> parsingResults)
        {
            if (parsingResults == null || parsingResults.Count == 0)
            {
                Logger.Write("Keine ParsingResults zum Schreiben vorhanden.", LogLevel.Warning);
                return;
            }

            Document doc = parsingResults.First().Element.Document;
            Dictionary<ElementId, string> idToMsg = [];

            foreach (var pr in parsingResults)
            {
                Element element = pr.Element;
                ElementId id = element.Id;

                if (!idToMsg.ContainsKey(id))
                {
                    idToMsg[id] = "";
                }

                switch (pr.Type)
                {
                    case ParsingErrorType.Warning:
                        idToMsg[id] += "Warning: " + pr.Message + Environment.NewLine;
                        break;
                    case ParsingErrorType.Error:
                        idToMsg[id] += "Error: " + pr.Message + Environment.NewLine;
                        break;
                    default:
                        break;
                }
            }

            bool t = !IsTransactionActive(doc);

            try
            {
                using (Transaction? transaction = t ? new Transaction(doc, "Set Parsingresults") : null)
                {
                    if (t)
                        transaction.Start();

                    foreach (KeyValuePair<ElementId, string> kvp in idToMsg)
                    {
                        Element? element = doc.GetElement(kvp.Key);

                        if (element == null)
                        {
                            continue; // Überspringe null-Elemente
                        }

                        Parameter? param = element.get_Parameter(new Guid("693b12cd-8ebe-2dc3-a269-3a7046ce6ea1"));
                        if (param == null)
                        {
                            Logger.Write($"Parameter nicht gefunden für Element {kvp.Key}", LogLevel.Error);
                            continue;
                        }

                        string value = string.IsNullOrEmpty(kvp.Value) ? "Okay." : kvp.Value.Trim();

                        // Only set value if it actually changed to avoid unnecessary transaction overhead/locks.
                        if (param.AsValueString() != value)
                        {
                            param.Set(value);
                        }
                    }
                    if (t)
                        transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return; // zurückgerollt: nichts geschrieben
            }

            Logger.Write("Fehlermeldungen in die Elemente geschrieben.", LogLevel.Info);
        }


        /// <summary>
        /// Sets a ProjectInfo parameter value identified by GUID.
        /// Works for Shared Parameters and Project Parameters.
        /// </summary>
        /// <param name="doc">The Revit Document.</param>
        /// <param name="parameterGuid">The GUID of the parameter.</param>
        /// <param name="value">The new value (int, double, string, ElementId).</param>
        public static bool SetProjectParameterValueByGuid(Document doc, Guid parameterGuid, object value)
        {
            if (doc == null) return false;

            ProjectInfo projectInfo = doc.ProjectInformation;
            if (projectInfo == null) return false;

            Parameter param = projectInfo.get_Parameter(parameterGuid);

            if (param == null || param.IsReadOnly) return false;

            bool t = !IsTransactionActive(doc);

            Transaction? transaction = null;

            try
            {
                if (t)
                {
                    transaction = new Transaction(doc, "Set Project Parameter");
                    transaction.Start();
                }

                bool success = false;

                // Switch based on storage type and wert
                switch (param.StorageType)
                {
                    case StorageType.Integer:
                        if (value is int iVal)
                        {
                            param.Set(iVal);
                            success = true;
                        }
                        break;

                    case StorageType.Double:
                        if (value is double dVal)
                        {
                            param.Set(dVal);
                            success = true;
                        }
                        break;

                    case StorageType.String:
                        if (value is string sVal)
                        {
                            param.Set(sVal);
                            success = true;
                        }
                        break;

                    case StorageType.ElementId:
                        if (value is ElementId idVal)
                        {
                            param.Set(idVal);
                            success = true;
                        }
                        break;
                }

                if (success && t)
                {
                    transaction!.Commit();
                }
                else if (!success && t)
                {
                    transaction!.RollBack();
                }

                return success;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                if (t && transaction != null)
                {
                    transaction.RollBack();
                }
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// This parses the element-parameter in Dictionary-Format.
        /// </summary>
        public static Dictionary<string, string>? ParseElementValuesToDictionary(Element el)
        {
            if (el == null) return null;

            Parameter p = el.get_Parameter(new Guid("69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6"));
            if (p == null || p.StorageType != StorageType.String) return null;

            string value = p.AsString();
            if (string.IsNullOrWhiteSpace(value)) return new Dictionary<string, string>();

            return ParseStringToDictionary(value);
        }

        /// <summary>
        /// Einfache directe umwandlung von string zu dict
        /// </summary>
        public static Dictionary<string, string>? ParseStringToDictionary(string value)
        {
            try
            {
                return value
                    .Split(["; "], StringSplitOptions.RemoveEmptyEntries)
                    .Select(entry => entry.Split([", "], 2, StringSplitOptions.None))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => parts[1]);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Writes the element values into the target parameter for a single element.
        /// Always uses a transaction if none is active.
        /// </summary>
        /// <param name="dict">The dictionary containing the element values.</param>
        /// <param name="el">The Revit element to write to.</param>
        /// <returns>True if all writes succeeded; otherwise false.</returns>
        public static bool WriteElementValuesToElements(Dictionary<string, string> dict, Element el)
        {
            List<Element> elements = [el];
            return WriteElementValuesToElements(dict, elements);
        }

        /// <summary>
        /// Writes the element values into the target parameter for multiple elements.
        /// Always uses a transaction if none is active.
        /// </summary>
        /// <param name="dict">The dictionary containing the element values.</param>
        /// <param name="el">The Revit elements to write to.</param>
        /// <returns>True if all writes succeeded; otherwise false.</returns>
        public static bool WriteElementValuesToElements(Dictionary<string, string> dict, List<Element> el)
        {
            if (el == null || el.Count == 0) return false;
            if (dict == null || dict.Count == 0) return false;

            Document doc = el.First().Document;

            string val = CreateStringFromDict(dict);

            bool t = !IsTransactionActive(doc);

            // Assume success until proven otherwise
            bool allSucceeded = true;

            try
            {
                // Wrap everything in one transaction to improve performance
                using (Transaction? transaction = t ? new Transaction(doc, "Set Element Values") : null)
                {
                    if (t)
                        transaction.Start();

                    foreach (Element e in el)
                    {
                        Parameter p = e.get_Parameter(new Guid("69dca1ea-86ad-1d2e-ffe8-03bc7a4755a6"));
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                        {
                            continue; // Überspringe ungeeignete Elemente
                        }

                        if (!p.Set(val))
                        {
                            allSucceeded = false;
                        }
                    }
                    if (t)
                        transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }

            return allSucceeded;
        }

        /// <summary>
        /// Creates a ';' separated string from a dictionary
        /// </summary>
        public static string? CreateStringFromDict(Dictionary<string, string> dict)
        {
            if (dict == null) return null;
            string val = string.Join("; ", dict.Select(entry => entry.Key.Replace(";", "").Replace(",", "")
                                                              + ", "
                                                              + entry.Value.Replace(";", "").Replace(",", "")));
            return val;
        }
    }
}
