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
}
