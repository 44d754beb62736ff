/*
 * Describes one configurable component attribute (its value, its PCF value, display and enable
 * flags, control type and category) and loads PNG icons embedded in the assembly, caching each
 * after its first successful load. The two types don't reference each other.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows.Interop;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SOLRONIX
{
    public class ComponentTypeAttribute : INotifyPropertyChanged
    {
        public enum Category
        {
            InternallyUsed,
            Optional,
            Message,
            ConnectionSrews,
            ConnectionGasket,
            ConnectionClamp
        }

        public enum Type
        {
            String,
            Integer,
            Float,
            CheckBox,
            ComboBox,
            Button
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public string ValueInPcf { get; set; }
        public bool IsDisplayed { get; set; }
        public bool IsEnabeled { get; set; }
        public Type DisplayType { get; set; }
        public Category AttributeCategory { get; set; }
        public List<string> ComboBoxItems { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional invoke makes this a no-op while no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class IconLoader
    {
        // Cache-Dictionary, um Bitmaps nach dem ersten Laden wiederzuverwenden
        private static readonly Dictionary<string, BitmapImage> _iconCache = new();

        /// <summary>
        /// Returns null for a null or empty name, a missing resource or a load failure; misses are
        /// logged but not cached, so the same missing name is looked up and logged again on every
        /// call.
        /// </summary>
        public static BitmapImage GetEmbeddedBitmap(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            // Asterisks are stripped before the key is built, so "Pipe*" and "Pipe" both map to
            // SOLRONIX.resources.images.Pipe.png and share one cache entry.
            var fixedName = name.Replace("*", "");
            var resourceName = $"SOLRONIX.resources.images.{fixedName}.png";

            // Zuerst im Cache prüfen
            if (_iconCache.TryGetValue(resourceName, out var cached))
                return cached;

            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    Logger.Write($"Icon wurde nicht gefunden: {resourceName}", LogLevel.Error);
                    return null;
                }

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, which is required because the
                // using declaration disposes the stream when the method returns.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Freezing makes the bitmap read-only, so the one cached instance can be handed to
                // WPF code on any thread.
                bmp.Freeze();

                // Cachen
                _iconCache[resourceName] = bmp;
                return bmp;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            return null;
        }
    }
}
