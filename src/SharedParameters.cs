/*
 * Read-only config whose SharedParameterDefinition.json lists shared parameter definitions, with
 * lookups by name or GUID over the Parameters list.
 */
using System.Linq;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.IO;
using System;

namespace SOLRONIX
{
    public class SharedParameters : Config
    {
        public override bool IsReadOnly => true;
        public override string GetSettingsFilePath()
        {
            return Path.Combine(ConfigManager.RootPath, "SharedParameterDefinition.json");
        }
        public List<SharedParameterDefinition> Parameters { get; set; } = new List<SharedParameterDefinition>();

        /// <summary>
        /// Matches names without regard to case; it returns the first of any duplicates, or false
        /// with a null parameter when nothing matches.
        /// </summary>
        public bool FindByName(string name, out SharedParameterDefinition parameter)
        {
            parameter = Parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return parameter != null;
        }

        /// <summary>
        /// Diese Methode sucht in den Parametern, z. B. auf Basis des gegebenen GUIDs.
        /// </summary>
        public bool FindByGuid(Guid guid, out SharedParameterDefinition parameter)
        {
            parameter = Parameters.FirstOrDefault(p => p.Guid.Equals(guid));
            return parameter != null;
        }
        /// <summary>
        /// Same lookup as FindByGuid, but it returns null instead of a flag when the GUID is
        /// absent.
        /// </summary>
        public SharedParameterDefinition GetByGuid(Guid guid)
        {
            return Parameters.FirstOrDefault(p => p.Guid.Equals(guid));
        }
    }

    /// <summary>
    /// Plain data record filled from the JSON file; BuiltInCategoryIds starts as an empty list
    /// rather than null.
    /// </summary>
    public class SharedParameterDefinition
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string Datatype { get; set; }
        public string SpecIdName { get; set; }
        public bool Visible { get; set; }
        public string Description { get; set; }
        public bool Usermodifiable { get; set; }
        public bool Hidewhennovalue { get; set; }
        public bool IsTypeParameter { get; set; }
        public int BuiltInParameterGroupId { get; set; }
        public string GroupTypeIdName { get; set; }
        public List<int> BuiltInCategoryIds { get; set; } = new List<int>();
    }
}
