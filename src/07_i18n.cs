using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using static SOLRONIX.PCF_Builder;

namespace SOLRONIX
{
    /// <summary>
    /// Die i18n Klasse verwaltet die Übersetzungen für die Anwendung.
    /// 
    /// Die Übersetzungen werden aus eingebetteten .resources-Dateien geladen.
    /// 
    /// Die Sprache wird beim Start einmalig festgelegt und kann nicht
    /// zur Laufzeit geändert werden.
    /// 
    /// Die Sprache wird aus den Spracheinstellungen von Revit bezogen.
    /// 
    /// Wenn eine Übersetzung nicht gefunden wird, wird der Schlüssel in eckigen Klammern ('[Schlüssel]') zurückgegeben.
    /// 
    /// Es sollen immer Platzhalter verwendet werden, und passende Argumente 
    /// übergeben werden.
    /// Wenn es nicht passt (unvollständige Platzhalter/Argumente, falsche Index-Nummern),
    /// werden fehlerhafte Strings zurückgegeben, wie z.B.:
    ///     'i18n - Bad PL: 1,2'
    ///     'i18n - Missing 1 arg(s)'
    /// </summary>
    [DebuggerStepThrough]
    public class i18n
    {
        /// <summary>
        /// Die Übersetzungen als eingebettete .resources-Dateien liegen unter:
        /// SOLRONIX/resources/languages/strings_{SPRACHE}.resources
        /// 
        /// Der Schlüssel entspricht der Revit-Spracheinstellung (uiapp.ControlledApplication.Language.ToString()).
        /// </summary>
        private static readonly string _languageResourceBaseName = "SOLRONIX.resources.languages.strings_";

        /// <summary>
        /// Dictionary mit mehreren Dictionaries: 
        ///     Zuerst Abfrage, welche Sprachen enthalten sind: _translations["English_USA"]
        ///     Dann Abfrage des Wortes: _translations["English_USA"]["Import_Failed"]
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Die Spracheinstellung von Revit (per uiapp.ControlledApplication.Language.)
        /// wird hier beim 
        /// - Programmstart (SetLanguage), 
        /// geschrieben und in 
        /// - GetString 
        /// verwendet.
        /// (Die Spracheinstellung von Revit kann nicht zur Laufzeit der Anwendung geändert werden.)
        /// </summary>
        private static string _currentLanguage = "English_USA";

        /// <summary>
        /// Das Dict mit den Worten für die geladene Sprache wird hier beim 
        /// - Programmstart (SetLanguage), 
        /// geschrieben und in 
        /// - GetString 
        /// verwendet.
        /// </summary>

        private static Dictionary<string, string> _currentTranslationCache = new Dictionary<string, string>();

        /// <summary>
        /// Beim Programmstart wird die Sprache anhand der Revit-Einstellung geladen.
        /// Die Sprache wird aus den Revit-Einstellungen abgefragt (uiapp.ControlledApplication.Language.ToString()).
        /// Beispiel Ergebnisse: English_USA/German_Germany/French_France/...
        /// 
        /// Verschiedene Prüfungen werden vorgenommen:
        ///     Ist für die Revit-Sprache eine .resources enthalten? Falls nicht, wird auf English_USA zurückgefallen.
        ///     (Falls die geladene Sprache eine andere als English_USA ist, wird zusätzlich English_USA als Fallback geladen.)
        ///     
        ///     Es wird dann die aktuelle Sprache aus der .resources geladen.
        ///     
        /// In GetString wird zuerst im Dict der aktuellen Sprache gesucht. Falls nicht vorhanden,
        /// wird das Dict der Standardsprache English_USA abgefragt.
        /// 
        /// Falls der String nicht gefunden wird, wird '[Schlüssel]' zurückgegeben.
        /// </summary>
        public static void SetLanguage(UIControlledApplication uiapp)
        {
            _currentLanguage = uiapp.ControlledApplication.Language.ToString();

            if (!ResourceExists(_languageResourceBaseName + _currentLanguage + ".resources"))
            {
                Logger.Write($"Sprache '{_currentLanguage}' nicht verfügbar. Fallback auf 'English_USA'", LogLevel.Warning);
                _currentLanguage = "English_USA";
            }

            // English-USA als fallback Dictionary einmalig laden
            if (_currentLanguage != "English_USA")
            {
                LoadEmbeddedResource("English_USA");
                Logger.Write($"'English_USA' als Fallback Sprache geladen", LogLevel.Info);
            }

            // Aktuelle Sprache laden
            LoadEmbeddedResource(_currentLanguage);

            if (!_translations.TryGetValue(_currentLanguage, out _currentTranslationCache))
            {
                _currentTranslationCache = _translations["English_USA"];
                Logger.Write($"'English_USA' wird als Fallback Sprache verwendet", LogLevel.Info);
            }
            else
                Logger.Write($"Sprache '{_currentLanguage}' wurde geladen und wird verwendet", LogLevel.Info);
        }

        /// <summary>
        /// Die Sprache wird beim Programmstart auf die Revit-Spracheinstellung gesetzt und ist danach fest.
        /// Bitte immer anhand eines strings mit Platzhaltern und passenden Argumenten anwenden:
        /// i18n.GetString("Import_Failed", ex.Message), 
        /// </summary>
        public static string GetString(string key, params object[] args)
        {
            // Versuche den String in der geladenen Sprache zu finden
            if (_currentTranslationCache.TryGetValue(key, out string raw) && !string.IsNullOrEmpty(raw))
            {
                try { raw = Regex.Unescape(raw); } catch (ArgumentException) { } // unbekannte Escape-Folge (z. B. Windows-Pfad): Text bleibt wie er ist

                return FormatStringSafely(raw, args);
            }

            // Fallback auf Englisch falls String in aktueller Sprache nicht gefunden wird
            else if (_translations["English_USA"].TryGetValue(key, out raw) && !string.IsNullOrEmpty(raw))
            {
                try { raw = Regex.Unescape(raw); } catch (ArgumentException) { } // unbekannte Escape-Folge: Text bleibt wie er ist
                return FormatStringSafely(raw, args);
            }

            return $"[{key}]";
        }

        /// <summary>
        /// String immer mit Prüfen formatieren (ungültige Platzhalter, usw.):
        /// </summary>
        private static string FormatStringSafely(string format, object[] args)
        {
            try
            {
                var indexes = GetUniquePlaceholderIndexes(format);

                if (indexes.Count == 0) return format;

                if (!indexes.Contains(0) ||
                    indexes.Max() != indexes.Count - 1) // z. B. nur {0} bei {3} im Spiel?
                {
                    Logger.Write("Fehlerhafte Platzhalter: " + string.Join(",", indexes), LogLevel.Error);
                    return "i18n - Bad PL: " + string.Join(",", indexes);
                }

                if (args.Length < indexes.Count)
                {
                    Logger.Write($"Fehlende Argumente: {indexes.Count - args.Length} Argumente fehlen", LogLevel.Error);
                    return $"i18n - Missing {indexes.Count - args.Length} arg(s)";
                }

                if (args.Length > indexes.Count)
                {
                    Logger.Write($"Zu viele Argumente: {args.Length - indexes.Count} Argumente zu viel", LogLevel.Error);
                    return $"i18n - Extra {args.Length - indexes.Count} arg(s)";
                }

                return string.Format(format, args);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return $"i18n - Format Err";
            }
        }

        /// <summary>
        /// Überprüft die Platzhalter im String:
        /// 
        /// "{0} abc {1} {1}"
        /// 
        /// gibt '0' und '1' als eindeutige Index-Zahlen zurück (Count = 2).
        /// </summary>
        private static HashSet<int> GetUniquePlaceholderIndexes(string format)
        {
            var matches = Regex.Matches(format, @"{(\d+)[^}]*}"); // auch {0:N2} und {0,5}
            var unique = new HashSet<int>();

            foreach (Match m in matches)
            {
                if (int.TryParse(m.Groups[1].Value, out int index))
                {
                    unique.Add(index);
                }
            }

            return unique;
        }
        /// <summary>
        /// Es existiert eine .resources für die Sprache, identifiziert über den Namen:
        /// SOLRONIX.resources.languages.strings_German_Germany.resources
        /// </summary>
        private static bool ResourceExists(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceNames().Contains(resourceName);
        }


        /// <summary>
        /// Die Übersetzungen für eine bestimmte Sprache werden aus der eingebetteten .resources-Datei
        /// geladen und unter dem Schlüssel language gespeichert.
        /// </summary>
        private static void LoadEmbeddedResource(string language)
        {
            try
            {
                string resourceName = $"{_languageResourceBaseName}{language}.resources";
                var assembly = Assembly.GetExecutingAssembly();

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.Write($"Sprache nicht gefunden: {language}", LogLevel.Warning);
                        return;
                    }

                    using (var reader = new ResourceReader(stream))
                    {
                        var dict = new Dictionary<string, string>();
                        foreach (DictionaryEntry entry in reader)
                        {
                            dict[(string)entry.Key] = (string)entry.Value;
                        }

                        _translations[language] = dict;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Nur für den Fall, dass mal debuggt werden muss.
        /// </summary>
        public static void DebugResources()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();
            TaskDialog.Show("Debug", "Embedded Resources:\n" + string.Join("\n", resources));
        }
    }
}
