/*
 * Keeps a string cache keyed by family and type name, stored as CacheConfig.json under
 * ConfigManager.RootPath; lookup and update build the same composite key.
 */
using System.Collections.Generic;
using System.IO;

namespace SOLRONIX
{
    public class CacheConfig : Config
    {
        /// <summary>
        /// Dictionary zur Speicherung von Cache-Werten.
        /// Der Schlüssel ist ein eindeutiger String, der sowohl den Familiennamen als auch den Typnamen enthält.
        /// </summary>
        public Dictionary<string, string> CachedParameterValues { get; set; } = new Dictionary<string, string>();

        public override string GetSettingsFilePath()
        {
            return Path.Combine(ConfigManager.RootPath, "CacheConfig.json");
        }

        /// <summary>
        /// Example: family Pipe and type DN50 give the key Pipe::DN50, and keys are compared
        /// exactly, including letter case.
        /// </summary>
        private string GetKey(string familyName, string typeName)
        {
            return $"{familyName}::{typeName}";
        }

        /// <summary>
        /// Returns false and sets parameterValue to null when the pair has no entry.
        /// </summary>
        public bool GetCachedValue(string familyName, string typeName, out string parameterValue)
        {
            return CachedParameterValues.TryGetValue(GetKey(familyName, typeName), out parameterValue);
        }

        /// <summary>
        /// Inserts a new entry or replaces an existing one, logging which of the two cases applied.
        /// </summary>
        public void SetCachedValue(string familyName, string typeName, string parameterValue)
        {
            string key = GetKey(familyName, typeName);
            if (CachedParameterValues.ContainsKey(key))
            {
                Logger.Write($"Überschreibe vorhandenen Cache-Wert für '{key}' mit neuem Wert '{parameterValue}'.");
                CachedParameterValues[key] = parameterValue;
            }
            else
            {
                Logger.Write($"Füge neuen Cache-Wert hinzu: '{key}' = '{parameterValue}'.");
                CachedParameterValues.Add(key, parameterValue);
            }
        }

    }
}
