/*
 * Read-only config with no settings of its own, stored as Source.json under
 * ConfigManager.RootPath.
 */
using System.IO;
namespace SOLRONIX
{
    public class Source : Config
    {
        public override string GetSettingsFilePath()
        {
            return Path.Combine(ConfigManager.RootPath, "Source.json");
        }
        public override bool IsReadOnly => true;
    }
}
