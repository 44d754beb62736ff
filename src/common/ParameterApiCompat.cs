/*
 * Maps a shared parameter definition's group name onto the matching public static GroupTypeId
 * property by reflection, falling back to an empty ForgeTypeId when the name is blank or matches
 * nothing, and reads back a definition's current group.
 */
using System.Reflection;
using Autodesk.Revit.DB;

namespace SOLRONIX;

public static class ParameterApiCompat
{
    // Resolves a parameter group by name using reflection against GroupTypeId
    public static ForgeTypeId GetTargetGroup(SharedParameterDefinition def)
    {
        if (!string.IsNullOrWhiteSpace(def.GroupTypeIdName))
        {
            // The lookup needs the exact property name; a property that is not a ForgeTypeId also
            // yields null through the as cast and falls through to the warning.
            var prop = typeof(GroupTypeId).GetProperty(def.GroupTypeIdName, BindingFlags.Public | BindingFlags.Static);
            var value = prop?.GetValue(null) as ForgeTypeId;
            if (value is not null)
            {
                Logger.Write($"Resolved GroupTypeId.{def.GroupTypeIdName}", LogLevel.Info);
                return value;
            }

            Logger.Write($"GroupTypeId member not found: {def.GroupTypeIdName}", LogLevel.Warning);
        }

        // default fallback
        Logger.Write("Falling back to 'Other' group (empty ForgeTypeId).", LogLevel.Warning);
        return new ForgeTypeId();
    }

    // Returns the group of a parameter definition
    public static ForgeTypeId GetCurrentGroup(Definition def)
    {
        return def.GetGroupTypeId();
    }
}
