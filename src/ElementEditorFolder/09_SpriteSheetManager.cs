/*
 * Cuts component-type, SKey and other named icons out of one embedded sprite sheet, using a JSON
 * layout embedded in the same assembly. Each public loader first calls LoadConfigAndSpriteSheet,
 * which fills the two shared static fields on first use. The private cropping helpers read those
 * fields, so they depend on that call having run. Each loader looks up an icon entry by key, crops
 * it from the sheet and adds it under a display name. Any exception is logged, and the entries
 * gathered so far are returned.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SOLRONIX.ElementEditorFolder
{
    /// <summary>
    /// Manages sprite sheet loading and icon extraction
    /// </summary>
    public static class SpriteSheetManager
    {
        /// <summary>
        /// Both fields stay null until the first successful load and are then reused by every later
        /// call; a load that throws leaves its field null, so the next call tries again.
        /// </summary>
        private static SpriteSheetConfig _config;
        private static BitmapImage _spriteSheet;

        /// <summary>
        /// Loads all ComponentType icons from the sprite sheet
        /// </summary>
        public static Dictionary<string, CroppedBitmap> LoadComponentTypeIcons()
        {
            var result = new Dictionary<string, CroppedBitmap>();

            // Any exception, including Add throwing on a duplicate component type name, is caught
            // below. The catch logs it, which ends the loop and returns the partial dictionary.
            try
            {
                LoadConfigAndSpriteSheet();

                // Find missing icon for fallback
                CroppedBitmap missingIcon = GetIconByKey("MissingIsoSymbolPlaceholder");

                // Load All Component Type Icons
                foreach (var componentType in ConfigurationManager.ComponentTypes)
                {
                    // Icon keys must equal component type names exactly. A type with no entry gets
                    // the placeholder icon, and is left out when the placeholder entry is absent
                    // too.
                    var iconConfig = _config.Icons.FirstOrDefault(i => i.Key == componentType.Name);

                    CroppedBitmap croppedIcon;
                    if (iconConfig != null)
                    {
                        croppedIcon = GetIconFromConfig(iconConfig);
                    }
                    else if (missingIcon != null)
                    {
                        croppedIcon = missingIcon;
                    }
                    else
                    {
                        continue;
                    }

                    if (croppedIcon != null)
                    {
                        result.Add(componentType.Name, croppedIcon);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            return result;
        }

        /// <summary>
        /// Loads SKey icons for the given key identifiers
        /// </summary>
        public static Dictionary<string, CroppedBitmap> LoadSKeyIcons(string[] sKeyKeys)
        {
            var result = new Dictionary<string, CroppedBitmap>();
            try
            {
                LoadConfigAndSpriteSheet();

                // Find NonCatItem icon for missing icons
                CroppedBitmap missingIcon = GetIconByKey("NonCatItem");

                // Load SKey Icons
                foreach (string keyString in sKeyKeys)
                {
                    string key = keyString;
                    // A key with no entry falls back to the NonCatItem icon, or is skipped if that
                    // entry is also missing.
                    var iconConfig = _config.Icons.FirstOrDefault(i => i.Key == key);

                    CroppedBitmap croppedIcon;
                    if (iconConfig != null)
                    {
                        croppedIcon = GetIconFromConfig(iconConfig);
                    }
                    else if (missingIcon != null)
                    {
                        croppedIcon = missingIcon;
                    }
                    else
                    {
                        continue;
                    }

                    if (croppedIcon != null)
                    {
                        // The dictionary key is the Name of the first SKey, across all component
                        // types, whose Key equals the requested key. The raw key is used when none
                        // matches or its Name is null.
                        var skey = ConfigurationManager.ComponentTypes
                            .SelectMany(componentType => componentType.PossibleSKeys)
                            .FirstOrDefault(skey => skey.Key == keyString);

                        string name = keyString;
                        if (skey != null && skey.Name != null)
                            name = skey.Name;

                        result.Add(name, croppedIcon);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
            return result;
        }

        /// <summary>
        /// Loads icons for the given resource names
        /// </summary>
        public static Dictionary<string, CroppedBitmap> LoadSpriteSheetIcons(string[] resourceNames)
        {
            var result = new Dictionary<string, CroppedBitmap>();
            try
            {
                LoadConfigAndSpriteSheet();

                foreach (string keyString in resourceNames)
                {
                    // Asterisks are stripped only for the icon lookup; the SKey name lookup below
                    // still compares the original string. So "Valve*" finds icon "Valve" but only
                    // an SKey whose Key is "Valve*". Keys without an icon entry are skipped, with
                    // no placeholder.
                    string key = keyString.Replace("*", "");
                    var iconConfig = _config.Icons.FirstOrDefault(i => i.Key == key);
                    if (iconConfig != null)
                    {
                        var croppedIcon = GetIconFromConfig(iconConfig);

                        var skey = ConfigurationManager.ComponentTypes
                            .SelectMany(componentType => componentType.PossibleSKeys)
                            .FirstOrDefault(skey => skey.Key == keyString);

                        string name = keyString;
                        if (skey != null && skey.Name != null)
                            name = skey.Name;

                        if (croppedIcon != null)
                        {
                            result.Add(name, croppedIcon);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            return result;
        }

        /// <summary>
        /// Loads an icon by its key
        /// </summary>
        private static CroppedBitmap GetIconByKey(string key)
        {
            var iconConfig = _config.Icons.FirstOrDefault(i => i.Key == key);
            return iconConfig != null ? GetIconFromConfig(iconConfig) : null;
        }

        /// <summary>
        /// Cuts out an icon from the icon sheet
        /// </summary>
        private static CroppedBitmap GetIconFromConfig(SpriteSheetIcon iconConfig)
        {
            // Grid rows are counted from the bottom of the sheet, so Y is flipped: with GridHeight
            // 8, IconHeight 32 and Y 0, the crop starts at pixel row (8 - 1 - 0) * 32 = 224.
            int pixelY = (_config.GridHeight - 1 - iconConfig.Y) * _config.IconHeight;

            // X is a grid cell but Width and Height are used as pixels: with IconWidth 32 and X 3,
            // the crop starts at pixel column 96.
            var sourceRect = new Int32Rect(iconConfig.X * _config.IconWidth, pixelY, iconConfig.Width, iconConfig.Height);

            var croppedBitmap = new CroppedBitmap(_spriteSheet, sourceRect);
            // Freezing makes the crop immutable, so it can be shared through the returned
            // dictionaries and used from other threads.
            croppedBitmap.Freeze();

            return croppedBitmap;
        }

        /// <summary>
        /// Loads both sprite sheet image and configuration
        /// </summary>
        private static void LoadConfigAndSpriteSheet()
        {
            // The config must load first, because its ImagePath is the manifest resource name of
            // the sheet image.
            if (_config == null)
            {
                _config = LoadSpriteSheetConfig();
            }

            if (_spriteSheet == null)
            {
                _spriteSheet = LoadImageFromResources(_config.ImagePath);
            }
        }

        /// <summary>
        /// Loads the configuration file
        /// </summary>
        private static SpriteSheetConfig LoadSpriteSheetConfig()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource's manifest name exactly. A null stream
            // means no such resource and becomes an exception that the public loaders log.
            var resourcePath = $"SOLRONIX.resources.spritesheet-config.json";

            using (Stream configStream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (configStream == null)
                {
                    throw new FileNotFoundException("Sprite sheet configuration file not found");
                }

                using (var reader = new StreamReader(configStream))
                {
                    string jsonContent = reader.ReadToEnd();
                    return JsonConvert.DeserializeObject<SpriteSheetConfig>(jsonContent);
                }
            }
        }

        /// <summary>
        /// Loads image resource from the assembly resources
        /// </summary>
        private static BitmapImage LoadImageFromResources(string resourcePath)
        {
            var assembly = Assembly.GetExecutingAssembly();

            using (Stream imageStream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (imageStream == null)
                {
                    throw new FileNotFoundException($"Sprite sheet image not found: {resourcePath}");
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = imageStream;
                // OnLoad decodes the whole image during EndInit, so the using block can dispose
                // the stream without breaking the bitmap.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                return bitmap;
            }
        }
    }
}
