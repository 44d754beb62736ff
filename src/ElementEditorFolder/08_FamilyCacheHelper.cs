/*
 * Keeps a per-family store of parameter text in a JSON file in the user's roaming application data
 * folder, mapping each family ID to one string built by ParameterHelper. InitializeCache loads the
 * file into the static FamilyCache. LoadCache turns an entry back into a dictionary and hands it
 * to an ElementEditor. SaveCache replaces an entry and rewrites the whole file.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Xml;
using System.IO;
using System.Runtime.CompilerServices;

namespace SOLRONIX.ElementEditorFolder
{
    internal static class FamilyCacheHelper
    {
        /// <summary>
        /// Unlike the configuration path, this one has no version folder, so every program version
        /// reads and writes the same cache file.
        /// </summary>
        private static readonly string filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Globals.AppCategory,
                Globals.AppName,
                "family_cache.json"
            );

        // Dictionary zur Verwaltung der Cache-Einträge: Key = FamilyID, Value = Textparameter
        public static Dictionary<string, string> FamilyCache{ get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// A missing or empty file, invalid JSON, or a JSON null leaves FamilyCache as it was.
        /// Parse errors are logged, not thrown.
        /// </summary>
        public static void InitializeCache()
        {
            if (!File.Exists(filePath))
            {
                Logger.Write("Cache-Datei nicht gefunden: " + filePath, LogLevel.Info);
                return;
            }

            string json = FileManager.Instance.ReadFile(filePath);
            if (string.IsNullOrEmpty(json))
            {
                Logger.Write("Cache-Datei ist leer.", LogLevel.Warning);
                return;
            }

            try
            {
                var cache = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (cache != null)
                {
                    FamilyCache = cache;
                    Logger.Write($"Cache erfolgreich geladen mit {cache.Count} Einträgen.", LogLevel.Info);
                }
            }
            catch (JsonException ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        // Lädt die gespeicherten Parameter für die gegebene FamilyID und setzt diese im aktuellen Element.
        public static void LoadCache(string familyID, ElementEditor el)
        {
            // An unknown family ID returns silently and leaves the editor unchanged.
            if (!FamilyCache.TryGetValue(familyID, out string? value)) 
                return;

            Dictionary<string, string> par = ParameterHelper.ParseStringToDictionary(value);
            el.ReadDictionaryToModel(par);
            Logger.Write("Cache-Eintrag für FamilyID " + familyID + " geladen.", LogLevel.Info);

        }

        /// <summary>
        /// Skips a null or empty dictionary, and one whose combined text is empty. Otherwise it
        /// overwrites any earlier entry for the ID in memory first, then serialises the entire
        /// dictionary indented. A JSON error is logged, and the in-memory entry stays updated.
        /// </summary>
        public static void SaveCache(Dictionary<string, string> dict, string familyID)
        {
            if (dict == null || dict.Count == 0)
            {
                Logger.Write("Leeres Dictionary – nichts zu speichern.", LogLevel.Warning);
                return;
            }

            string combinedText = ParameterHelper.CreateStringFromDict(dict);
            if (string.IsNullOrEmpty(combinedText))
            {
                Logger.Write("Kombinierter Text aus Dictionary ist leer – nichts gespeichert.", LogLevel.Warning);
                return;
            }

            FamilyCache[familyID] = combinedText;

            try
            {
                string json = JsonConvert.SerializeObject(FamilyCache, Newtonsoft.Json.Formatting.Indented);
                FileManager.Instance.WriteFile(filePath, json, true);
                Logger.Write($"Cache für FamilyID {familyID} gespeichert ({dict.Count} Parameter).", LogLevel.Info);
            }
            catch (JsonException ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }
    }
}
