/*
 * Loads the editor's component catalogue from Source.json into three static arrays that the rest
 * of the editor reads; until DeserializeAll has run they stay empty. The file sits in the user's
 * local application data folder, under a folder per version number. Newtonsoft.Json builds the
 * nested ComponentType, SKey, PlaceholderEndType and SupplementaryAttribute objects through their
 * constructors, matching JSON property names to parameter names, because many of their properties
 * cannot be set afterwards.
 */
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static SOLRONIX.FileManager;

namespace SOLRONIX.ElementEditorFolder
{
    public static class ConfigurationManager
    {
        public static ComponentType[] ComponentTypes { get; set; } = [];
        public static PlaceholderEndType[] PlaceholderEndTypes { get; set; } = [];
        public static SupplementaryAttribute[] SupplementaryAttributes { get; set; } = [];
        public static bool IsChanged { get; set; } = true;

        public static void DeserializeAll()
        {

            var versionNumber = Globals.VersionNumber;

            // Each program version reads its own copy, because the version number is part of the
            // path.
            var pathToJsonInProgramData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Globals.AppCategory,
                Globals.AppName,
                versionNumber,
                "configs",
                "Source.json"
            );

            string jsonString = FileManager.Instance.ReadFile(pathToJsonInProgramData);

            Logger.Write("JSON file gefunden", LogLevel.Info);
            // Invalid JSON makes Parse throw, and a missing top-level key makes the indexer return
            // null, so the following ToObject call throws. The catch logs and rethrows, so the
            // caller sees the failure. Arrays assigned before the failing key keep their new
            // values.
            try
            {
                JObject data = JObject.Parse(jsonString);
                Logger.Write("JSON file geparst", LogLevel.Info);
                ComponentTypes = data["ComponentTypes"].ToObject<ComponentType[]>();
                foreach (var componentType in ComponentTypes)
                {
                    // The constructor stores possibleSKeys as passed, so an entry without that
                    // list would carry null. This loop replaces it with an empty list so later
                    // code can enumerate it.
                    if (componentType.PossibleSKeys == null)
                    {
                        componentType.PossibleSKeys = new();
                    }
                }
                PlaceholderEndTypes = data["PlaceholderEndTypes"].ToObject<PlaceholderEndType[]>();
                SupplementaryAttributes = data["SupplementaryAttributes"].ToObject<SupplementaryAttribute[]>();

            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                throw;
            }
        }

        // Innere Klassen, öffentlich und von der Obfuscation ausgenommen
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class ComponentType
        {
            public string Name { get; }
            public List<SKey> PossibleSKeys { get; set; } = new();
            public int Connectors { get; }
            public List<string> MandatoryAttributes { get; } = new();
            public List<string> SupplementaryAttributes { get; } = new();

            /// <summary>
            /// Newtonsoft.Json fills these parameters from same-named JSON properties. Absent ones
            /// arrive as null, or as 0 for connectors.
            /// </summary>
            public ComponentType(string name, int connectors, List<SKey>? possibleSKeys, List<string>? mandatoryAttributes, List<string>? supplementaryAttributes)
            {
                Name = name;
                PossibleSKeys = possibleSKeys;
                Connectors = connectors;
                MandatoryAttributes = mandatoryAttributes ?? new(); // fehlt die Liste in der Datei: leer statt null
                SupplementaryAttributes = supplementaryAttributes ?? new();
            }

            public override string ToString()
            {
                return $"ComponentType: {Name}, Connectors: {Connectors}, PossibleSKeys: [{string.Join(", ", PossibleSKeys)}], MandatoryAttributes: [{string.Join(", ", MandatoryAttributes)}], SupplementaryAttributes: [{string.Join(", ", SupplementaryAttributes)}]";
            }
        }


        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class SKey
        {
            public string Key { get; set; } // Der Key, der verwendet wird, um den SKey zu identifizieren
            public string Name { get; }
            public bool NeedsEndType { get; }

            /// <summary>
            /// Name holds the result of i18n.GetString for the given name, and an empty or null
            /// result is logged as a warning. NeedsEndType is true exactly when the key ends with
            /// two asterisks: a key 'AB**' gives true and 'AB*' gives false.
            /// </summary>
            public SKey(string key, string name, string imagePath)
            {
                Key = key;
                Name = i18n.GetString(name);
                if(string.IsNullOrEmpty(i18n.GetString(name))) Logger.Write($"SKey '{name}' konnte nicht geladen werden", LogLevel.Warning);
                NeedsEndType = key.EndsWith("**");
            }

            public override string ToString()
            {
                return $"SKey: {Name}, NeedsEndType: {NeedsEndType}";
            }
        }



        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class PlaceholderEndType
        {
            public string Name { get; }
            public string Key { get; }

            public PlaceholderEndType(string name, string key)
            {
                Name = name;
                Key = key;
            }

            public override string ToString()
            {
                return Name + ", Key: " + Key;
            }
        }


        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public class SupplementaryAttribute
        {
            public string Name { get; private set; }
            public string? Description { get; private set; }

            /// <summary>
            /// Together with Name, this identifies an attribute inside a Verbindungselement, for
            /// example BOLT versus GASKET.
            /// </summary>
            public string ComponentType { get; private set; }

            public CustomValidator Validator { get; private set; }


            /// <summary>
            /// The attribute makes Newtonsoft.Json use this constructor, and description and
            /// componentType fall back to null when omitted. Each attribute gets its own
            /// CustomValidator, whose Input the connection elements read and write.
            /// </summary>
            [JsonConstructor]
            public SupplementaryAttribute(string name, string? description = null, string? componentType = null)
            {
                Name = name;
                Description = description;
                Validator = new CustomValidator(this);
                ComponentType = componentType;
            }
        }

    }

}
