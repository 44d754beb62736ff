/*
 * Loads the add-in's JSON settings once, in the static constructor of ConfigManager, and exposes
 * each as a read-only static property. Every settings class derives from Config and builds its
 * file path from ConfigManager.RootPath. Config.Load reads that file. If the file is missing, Load
 * first copies a same-named embedded resource into place and, failing that, creates and saves
 * defaults. Unreadable or empty JSON also ends in a saved default. Save and Reload work on an
 * existing instance, and Reload copies fresh values into it rather than replacing it.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace SOLRONIX
{
    public static class ConfigManager
    {
        public static string RootPath { get; private set; }

        public static MainSettings Main { get; private set; }
        public static PrimarySettings Primary { get; private set; }
        public static CacheConfig CacheConfig { get; private set; }
        public static IsoSettings Iso { get; private set; }
        public static SharedParameters SharedParams { get; private set; }
        public static Source Source { get; private set; }

        /// <summary>
        /// Lädt die Konfigurationsdateien. Falls eine Datei im 
        /// RootPath nicht gefunden wird, wird sie aus den eingebetteten Ressourcen
        /// extrahiert.
        /// 
        /// Gelingt das nicht, wird der Default-Wert der Konfig geladen und gespeichert.
        /// </summary>
        static ConfigManager()
        {
            // Assigned before any load, because each GetSettingsFilePath below combines its file
            // name with this folder.
            RootPath = FileManager.Instance.ConfigsFolder;

            // One try covers every load, so an exception here leaves this property and all
            // properties after it null.
            try
            {
                Logger.Write("Konfigurationen laden...", LogLevel.Info);

                // The new instance exists only to supply the path. Load returns a separate
                // instance that was read from disk or built from defaults.
                Main = Config.Load<MainSettings>(new MainSettings().GetSettingsFilePath());
                Primary = Config.Load<PrimarySettings>(new PrimarySettings().GetSettingsFilePath());
                CacheConfig = Config.Load<CacheConfig>(new CacheConfig().GetSettingsFilePath());
                Iso = Config.Load<IsoSettings>(new IsoSettings().GetSettingsFilePath());
                // Equal flags mean both systems or neither is selected. For example, false/false
                // becomes internal true and shared false, which is written back so exactly one
                // system is active from then on.
                if (Iso.InternalCoordinateSystem == Iso.SharedCoordinateSystem)
                {
                    Iso.InternalCoordinateSystem = true;
                    Iso.SharedCoordinateSystem = false;
                    Iso.Save();
                }
                SharedParams = Config.Load<SharedParameters>(new SharedParameters().GetSettingsFilePath());
                Source = Config.Load<Source>(new Source().GetSettingsFilePath());
            }
            catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }
        }
    }

    /// <summary>
    /// Abstraktion für alle json-Konfigurationen, die in ConfigManager verwendet werden.
    /// </summary>
    public abstract class Config
    {
        /// <summary>
        /// Muss in abgeleiteten Klassen überschrieben werden, um den Dateipfad zu liefern.
        /// </summary>
        public abstract string GetSettingsFilePath();

        /// <summary>
        /// Speichert die aktuelle Konfiguration als json.
        /// </summary>
        public void Save()
        {
            try
            {
                // Checks the flag on this instance, so a config whose JSON sets IsReadOnly to true
                // is never written back. That includes saves triggered from Load's default paths.
                if (IsReadOnly)
                {
                    Logger.Write($"Speichern von '{Path.GetFileNameWithoutExtension(GetSettingsFilePath())}' abgebrochen (schreibgeschützt).", LogLevel.Warning);
                    return;
                }

                string path = GetSettingsFilePath();
                Logger.Write($"Konfiguration '{Path.GetFileNameWithoutExtension(path)}' speichern", LogLevel.Info);

                // Serializes the runtime type, so every public property of the subclass is
                // written, including IsReadOnly itself.
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                FileManager.Instance.WriteFile(path, json, true);
            }
            catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }
        }

        /// <summary>
        /// Statische Methode, die von der abgeleiteten Klasse aufgerufen werden kann.
        /// </summary>
        public static T Load<T>(string filePath) where T : Config, new()
        {
            Logger.Write($"Konfiguration '{Path.GetFileNameWithoutExtension(filePath)}' laden", LogLevel.Info);

            try
            {
                if (!File.Exists(filePath))
                {
                    Logger.Write($"Konfigurationsdatei '{filePath}' nicht gefunden. Versuche, sie aus der eingebetteten Ressource zu extrahieren.", LogLevel.Warning);

                    // After a successful extraction there is no return; the new file is read below
                    // like any existing one.
                    if (ExtractEmbeddedResource(filePath))
                    {
                        Logger.Write($"Eingebettete Konfigurationsdatei erfolgreich extrahiert: '{filePath}'", LogLevel.Info);
                    }
                    else
                    {
                        Logger.Write($"Keine eingebettete Ressource gefunden. Erstelle Standardwerte.", LogLevel.Warning);
                        var defaultInstance = new T();
                        defaultInstance.Save();
                        return defaultInstance;
                    }
                }

                string json = FileManager.Instance.ReadFile(filePath);
                // An empty file deserializes to null rather than throwing, which the check below
                // handles.
                T settings = JsonConvert.DeserializeObject<T>(json);

                if (settings == null)
                {
                    Logger.Write($"Konfigurationsdatei '{filePath}' war fehlerhaft. Standardwerte werden erstellt.", LogLevel.Warning);
                    var defaultInstance = new T();
                    defaultInstance.Save();
                    return defaultInstance;
                }

                return settings;
            }
            catch (Exception ex)
            {
                // Malformed JSON throws during deserialization and ends up here. The default saved
                // below then overwrites the unreadable file at the same path.
                Logger.Write(ex, LogLevel.Error);
            }

            var fallbackInstance = new T();
            fallbackInstance.Save();
            return fallbackInstance;
        }


        /// <summary>
        /// Extrahiert die eingebettete Ressource in den angegebenen Pfad.
        /// </summary>
        /// <param name="outputPath">Zielpfad für die Extraktion.</param>
        private static bool ExtractEmbeddedResource(string outputPath)
        {
            try
            {
                // Nur den Dateinamen aus dem Pfad extrahieren
                string resourceName ="SOLRONIX.resources.configs." + Path.GetFileName(outputPath);

                var assembly = Assembly.GetExecutingAssembly();
                using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (resourceStream == null)
                    {
                        Logger.Write($"Eingebettete Ressource '{resourceName}' nicht gefunden.", LogLevel.Warning);
                        return false;
                    }

                    // FileMode.Create replaces any existing file. If the target folder does not
                    // exist, this throws, and the catch turns that into false.
                    using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    {
                        resourceStream.CopyTo(fileStream);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Erlaubt das erneute Laden der Config.
        /// </summary>
        public void Reload()
        {
            try
            {
                string path = GetSettingsFilePath();
                Logger.Write($"Konfiguration '{Path.GetFileNameWithoutExtension(path)}' wird neu geladen.", LogLevel.Info);

                Config config = null;
                try
                {
                    string json = FileManager.Instance.ReadFile(path);
                    // Deserializes into this object's runtime type as a separate instance. On any
                    // read or parse failure, config stays null and this instance is left
                    // unchanged.
                    config = JsonConvert.DeserializeObject(json, GetType()) as Config;
                }
                catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }

                if (config != null)
                {
                    // Copies values into this instance so that references already held, such as
                    // ConfigManager.Main, see the new values. A property absent from the JSON
                    // takes the new instance's initializer default, not its previous value.
                    foreach (var property in GetType().GetProperties())
                    {
                        if (property.CanWrite)
                        {
                            property.SetValue(this, property.GetValue(config));
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }
        }

        /// <summary>
        /// True, wenn die Konfigurationsdatei schreibgeschützt sein soll.
        /// </summary>
        public virtual bool IsReadOnly { get; set; } = false;
    }

    public class MainSettings : Config
    {
        public override string GetSettingsFilePath()
        {
            // Depends on ConfigManager.RootPath, so the result follows whatever folder FileManager
            // reported when ConfigManager first initialised.
            return Path.Combine(ConfigManager.RootPath, "MainSettings.json");
        }
        public MainSettings() { }

        public string WelcomeMessage { get; set; } = "test";
    }

    public class PrimarySettings : Config
    {
        public override string GetSettingsFilePath()
        {
            return Path.Combine(ConfigManager.RootPath, "PrimarySettings.json");
        }

        public PrimarySettings() { }

        public bool EnableAdvancedMode { get; set; } = false;

        /// <summary>
        /// Fixed default that is used and saved when neither a file nor an embedded resource
        /// supplies a value.
        /// </summary>
        public Guid guid { get; set; } = Guid.Parse("1120f570-39d6-48a3-bc5c-456b85b6bc5c");

        public double testfloat { get; set; } = 1.8941651984984562;
    }
}
