using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using SOLRONIX.ElementEditorFolder;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SOLRONIX
{
    /// <summary>
    /// Defines the types of file dialogs available for opening files.
    /// Each type sets appropriate file filters and default extensions.
    /// </summary>
    internal enum FileDialogType
    {
        AllFiles,   // Allows opening any file type
        PcfFile,    // Restricts to PCF files
        XmlFile,    // Restricts to XML files
        JsonFile    // Restricts to JSON files
    }

    /// <summary>
    /// Defines the severity levels for log messages.
    /// </summary>
    internal enum LogLevel
    {
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }

    /// <summary>
    /// Schreibt die Logdatei des Add-ins (thread-sicher, wirft nie).
    /// Die Dateien liegen unter Globals.AddinBaseDirectory\logs, die neuesten Globals.MaxLogFiles bleiben erhalten.
    /// </summary>
    internal static class Logger
    {
        private static readonly object _lock = new object();
        private static StreamWriter? _writer;
        private static string? _logFilePath;

        /// <summary>
        /// Pfad der aktuellen Logdatei (wird bei Bedarf angelegt).
        /// </summary>
        internal static string LogFilePath
        {
            get
            {
                lock (_lock)
                {
                    EnsureWriter();
                    return _logFilePath ?? string.Empty;
                }
            }
        }

        private static LogLevel MinimumLevel =>
#if DEBUG
            Globals.LogLevelDebug;
#else
            Globals.LogLevelRelease;
#endif

        internal static void Initialize(UIControlledApplication uiApp)
        {
            Write($"{Globals.AddinProductName} {Globals.AddinVersionNumber} gestartet, Revit {uiApp?.ControlledApplication.VersionNumber}", LogLevel.Info);
        }

        internal static void Write(string message, LogLevel level = LogLevel.Info, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            if (level > MinimumLevel)
                return;

            try
            {
                lock (_lock)
                {
                    EnsureWriter();
                    _writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Path.GetFileNameWithoutExtension(filePath)}.{memberName}] {message}");
                }
            }
            catch
            {
                // Logging darf nie eine Ausnahme auslösen
            }
        }

        internal static void Write(Exception exception, LogLevel level = LogLevel.Error, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            Write(exception?.ToString() ?? "Exception: null", level, memberName, filePath);
        }

        internal static void Flush()
        {
            try
            {
                lock (_lock)
                {
                    _writer?.Flush();
                }
            }
            catch
            {
                // ignorieren
            }
        }

        // Legt die Logdatei an und löscht die ältesten, sodass höchstens MaxLogFiles bleiben
        private static void EnsureWriter()
        {
            if (_writer != null)
                return;

            try
            {
                string logDir = Path.Combine(Globals.AddinBaseDirectory, "logs");
                Directory.CreateDirectory(logDir);

                foreach (var old in new DirectoryInfo(logDir).GetFiles("*.log").OrderByDescending(f => f.Name).Skip(Math.Max(Globals.MaxLogFiles - 1, 0)))
                {
                    try { old.Delete(); } catch { }
                }

                _logFilePath = Path.Combine(logDir, $"{Globals.AppName}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log");
                var stream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                _writer = new StreamWriter(stream) { AutoFlush = true };
            }
            catch
            {
                _writer = null;
            }
        }
    }

    /// <summary>
    /// Liefert ElementIds unabhängig von der Revit-Version als long.
    /// </summary>
    internal static class VersionSaveRevitHelper
    {
        internal static long GetElementId(Element element) => element.Id.Value;

        internal static long GetElementId(Parameter parameter) => parameter.AsElementId().Value;

        internal static long GetElementId(Category category) => category.Id.Value;

        internal static long GetElementId(View view) => view.Id.Value;
    }

    /// <summary>
    /// Eingebettete Icons als WPF-Image.
    /// </summary>
    internal static class ImageHelper
    {
        internal static System.Windows.Controls.Image LoadEmbeddedImage(string name, int width, int height)
        {
            return new System.Windows.Controls.Image
            {
                Source = Buttons.LoadEmbeddedImage(name),
                Width = width,
                Height = height
            };
        }
    }
}
