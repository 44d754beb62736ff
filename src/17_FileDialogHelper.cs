/*
 * Shows the Windows shell open, save and folder dialogs through COM interop and returns the chosen
 * file-system path or null. FileDialogHelper builds a FilePicker or FolderPicker from a dialog
 * type, an initial folder and an owner, and for saves appends the type's extension. FilePicker
 * creates the shell dialog object, registers the filter, default folder and file name, resolves an
 * owner window, shows the dialog and reads the result item's path. FolderPicker overrides
 * ShowDialog so the same calls open the dialog in folder mode. Cancel and most failures come back
 * as null.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SOLRONIX
{
    /// <summary>
    /// The debugger steps over these wrappers instead of into them.
    /// </summary>
    [DebuggerStepThrough]
    internal static class FileDialogHelper
    {
        // --- Filers / Extensions ---------------------------------------------
        private static string GetFilter(FileDialogType type) => type switch
        {
            FileDialogType.PcfFile => "PCF Files (*.pcf)|*.pcf",
            FileDialogType.XmlFile => "XML Files (*.xml)|*.xml",
            FileDialogType.JsonFile => "JSON Files (*.json)|*.json",
            _ => "All Files (*.*)|*.*"
        };

        /// <summary>
        /// Appends the type's extension unless the path already ends with it, ignoring case:
        /// "out\pipe" with PcfFile becomes "out\pipe.pcf", "pipe.PCF" stays as it is, and AllFiles
        /// returns the path unchanged because its expected extension is empty.
        /// </summary>
        private static string EnsureExtension(string path, FileDialogType type)
        {
            var ext = GetExpectedExtension(type);
            if (string.IsNullOrWhiteSpace(ext)) return path;

            if (!path.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                path += ext;

            return path;
        }

        /// <summary>
        /// Must stay in step with GetFilter so the appended extension matches the filter the dialog
        /// offered.
        /// </summary>
        private static string GetExpectedExtension(FileDialogType type) => type switch
        {
            FileDialogType.PcfFile => ".pcf",
            FileDialogType.XmlFile => ".xml",
            FileDialogType.JsonFile => ".json",
            _ => string.Empty
        };

        // ---------------------------------------------------------------------
        // File OPEN / SAVE
        // ---------------------------------------------------------------------
        internal static string? OpenFile(FileDialogType type = FileDialogType.AllFiles,
                                        string initialDirectory = "",
                                        Window? owner = null)
        {
            var filter = GetFilter(type);

            var picker = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                IsSaveDialog = false
            };

            // ShowDialog returns true only after SelectedFilePath is set; a cancel and an error
            // both give null here.
            return picker.ShowDialog(owner) == true ? picker.SelectedFilePath : null;
        }

        /// <summary>
        /// Takes a raw window handle; inside FilePicker, IntPtr.Zero is replaced by the process
        /// main window or, failing that, the desktop window.
        /// </summary>
        internal static string? OpenFile(FileDialogType type, string initialDirectory, IntPtr owner)
        {
            var filter = GetFilter(type);

            var picker = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                IsSaveDialog = false
            };

            return picker.ShowDialog(owner) == true ? picker.SelectedFilePath : null;
        }

        /// <summary>
        /// Unlike the open variants, the chosen path goes through EnsureExtension, so a name typed
        /// without an extension still gets the filter's one.
        /// </summary>
        internal static string? SaveFile(FileDialogType type = FileDialogType.AllFiles,
                                        string initialDirectory = "",
                                        string defaultFileName = "",
                                        Window? owner = null)
        {
            var filter = GetFilter(type);

            var picker = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFileName,
                IsSaveDialog = true
            };

            // Comparing with true treats both false and null as no selection.
            if (!(picker.ShowDialog(owner) == true))
                return null;

            var selected = picker.SelectedFilePath;
            return EnsureExtension(selected, type);
        }

        internal static string? SaveFile(FileDialogType type, string initialDirectory, string defaultFileName, IntPtr owner)
        {
            var filter = GetFilter(type);

            var picker = new FilePicker
            {
                Filter = filter,
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFileName,
                IsSaveDialog = true
            };

            if (!(picker.ShowDialog(owner) == true))
                return null;

            var selected = picker.SelectedFilePath;
            return EnsureExtension(selected, type);
        }

        // ---------------------------------------------------------------------
        // FOLDER PICKER
        // ---------------------------------------------------------------------
        // Note: pass an IntPtr owner to avoid cross-context issues from outside Revit or WPF wrappers.
        internal static string? SelectFolder(string title, string initialDirectory, IntPtr owner)
        {
            // Unlike OpenFile and SaveFile, folder selection catches and logs every exception and
            // returns null, so callers see a failure the same way as a cancel.
            try
            {
                Logger.Write($"Opening folder picker. Title='{title}', InitialDirectory='{initialDirectory}', Owner='{owner}'", LogLevel.Info);
                // ForceFileSystem restricts the choice to real file-system folders and Multiselect
                // is off, so the single ResultPath is the whole answer.
                var fp = new FolderPicker
                {
                    Title = title,
                    InputPath = initialDirectory,
                    ForceFileSystem = true,
                    Multiselect = false
                };

                if (fp.ShowDialog(owner) == true)
                {
                    Logger.Write($"Folder selected: '{fp.ResultPath}'", LogLevel.Info);
                    return fp.ResultPath;
                }
                else
                {
                    Logger.Write($"Folder selection canceled or no folder chosen.", LogLevel.Debug);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        // Convenience: accepts a WPF Window; converts to IntPtr for using the same method
        internal static string? SelectFolder(string title, string initialDirectory, Window? owner)
        {
            // A WPF window whose native handle isn't created yet also yields IntPtr.Zero, which
            // then gets the same main-window or desktop fallback as a null owner.
            IntPtr ownerHandle = owner != null
                ? new WindowInteropHelper(owner).Handle
                : IntPtr.Zero;

            return SelectFolder(title, initialDirectory, ownerHandle);
        }

        // overloads
        internal static string? SelectFolder()
        {
            // The parameterless and title-only overloads pass IntPtr.Zero, leaving the owner
            // choice to the fallback in ShowFolderDialog.
            return SelectFolder("Select a folder...", string.Empty, IntPtr.Zero);
        }

        internal static string? SelectFolder(string title)
        {
            return SelectFolder(title, string.Empty, IntPtr.Zero);
        }

        internal static string? SelectFolderNoOwner(string title, string initialDirectory)
        {
            return SelectFolder(title, initialDirectory, IntPtr.Zero);
        }
    }

    internal partial class FilePicker
    {
        // --- P/Invoke COM interop -------------------------------------------
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

        /// <summary>
        /// Marshalled as two Unicode string pointers, the display-name and pattern pair that makes
        /// up one native filter entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct COMDLG_FILTERSPEC
        {
            internal string pszName;
            internal string pszSpec;
        }

        /// <summary>
        /// Member order defines the COM vtable slots, so methods can't be reordered or removed.
        /// PreserveSig makes each call return its HRESULT instead of throwing, which is why callers
        /// compare results with 0.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            [PreserveSig] int SetFileTypes(uint cFileTypes,
                [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
            [PreserveSig] int SetFileTypeIndex(uint iFileType);
            [PreserveSig] int GetFileTypeIndex(out uint piFileType);
            [PreserveSig] int Advise();
            [PreserveSig] int Unadvise();
            [PreserveSig] int SetOptions(uint fos);
            [PreserveSig] int GetOptions(out uint fos);
            [PreserveSig] int SetDefaultFolder(IShellItem psi);
            [PreserveSig] int SetFolder(IShellItem psi);
            [PreserveSig] int GetFolder(out IShellItem ppsi);
            [PreserveSig] int GetCurrentSelection(out IShellItem ppsi);
            [PreserveSig] int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            [PreserveSig] int GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            [PreserveSig] int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            [PreserveSig] int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            [PreserveSig] int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            [PreserveSig] int GetResult(out IShellItem ppsi);
        }

        /// <summary>
        /// Only GetDisplayName is called; the slots before it are declared so that it lands at the
        /// right vtable position.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            [PreserveSig] int BindToHandler();
            [PreserveSig] int GetParent();
            [PreserveSig] int GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            [PreserveSig] int GetAttributes();
            [PreserveSig] int Compare();
        }

        /// <summary>
        /// Only the file-system path form is requested, so GetDisplayName fails for virtual shell
        /// items and the pickers then return null.
        /// </summary>
        private enum SIGDN : uint
        {
            SIGDN_FILESYSPATH = 0x80058000
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Gives a shell item for a path and returns 0 on success; it is used to point a dialog at
        /// its initial folder, and a path that doesn't parse leaves the dialog's own starting
        /// folder.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            System.Runtime.InteropServices.ComTypes.IBindCtx pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            out IShellItem ppv);

        // Elements ------------------------------------------------------------
        internal string? Filter { get; set; }
        internal string? InitialDirectory { get; set; }
        internal string? DefaultFileName { get; set; }
        internal string? SelectedFilePath { get; private set; }
        internal bool IsSaveDialog { get; set; } = false;

        /// <summary>
        /// Falls back to the process main window for a null owner. Because it forwards to the
        /// virtual IntPtr overload, a FolderPicker called this way still shows the folder dialog.
        /// </summary>
        internal bool? ShowDialog(Window? owner = null, bool throwOnError = false)
        {
            // Obtain owner handle; fall back to the process main window if null
            IntPtr hwnd = owner != null
                ? new WindowInteropHelper(owner).Handle
                : Process.GetCurrentProcess().MainWindowHandle;

            return ShowDialog(hwnd, throwOnError);
        }

        internal virtual bool? ShowDialog(IntPtr owner, bool throwOnError = false)
        {
            // Creating the COM class and casting it to IFileDialog performs the QueryInterface;
            // each call uses a fresh dialog instance that is not kept.
            IFileDialog dlg = IsSaveDialog
                ? (IFileDialog)new FileSaveDialog()
                : (IFileDialog)new FileOpenDialog();

            // Filter registration -------------------------------------------
            if (!string.IsNullOrEmpty(Filter))
            {
                // Entries alternate display name and pattern: "PCF Files (*.pcf)|*.pcf" splits
                // into 2 entries and yields 1 spec, and an odd trailing entry is dropped by the
                // integer division, so "A|*.a|B" also gives 1 spec.
                string[] entries = Filter.Split('|');
                uint count = (uint)(entries.Length / 2);
                var specs = new COMDLG_FILTERSPEC[count];
                for (uint i = 0; i < count; i++)
                {
                    specs[i] = new COMDLG_FILTERSPEC
                    {
                        pszName = entries[i * 2],
                        pszSpec = entries[i * 2 + 1]
                    };
                }
                dlg.SetFileTypes(count, specs);
                dlg.SetFileTypeIndex(1); // first filter (1-based)
            }

            // Default folder -------------------------------------------------
            if (!string.IsNullOrEmpty(InitialDirectory))
            {
                // SetDefaultFolder is applied only when the shell has no recently used folder for
                // the dialog, so the initial directory can be overridden; ShowFolderDialog uses
                // SetFolder instead.
                int hrFolder = SHCreateItemFromParsingName(
                    InitialDirectory ?? string.Empty,
                    null,
                    typeof(IShellItem).GUID,
                    out var folder);

                if (hrFolder == 0)
                {
                    dlg.SetDefaultFolder(folder);
                }
            }

            // Default filename (Save dialog) ----------------------------------
            if (IsSaveDialog && !string.IsNullOrEmpty(DefaultFileName))
            {
                // Pre-fills the name box only for saves; an open dialog never receives
                // DefaultFileName.
                dlg.SetFileName(DefaultFileName);
            }

            // Ensure we have a valid owner HWND. If the provided owner is null or zero,
            // try the current process main window, then fallback to the desktop window.
            // This avoids passing IntPtr.Zero to the native Show method which can cause
            // parent/IME related exceptions in the host process (Revit).
            if (owner == IntPtr.Zero)
            {
                owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner == IntPtr.Zero)
                    owner = GetDesktopWindow();
            }

            // Show ----------------------------------------------------------
            int hr = dlg.Show(owner);

            if (hr == ERROR_CANCELLED) return null; // user canceled

            // With throwOnError false, any failing HRESULT other than a cancel also ends in null,
            // the same as a cancel.
            if (hr != 0 && throwOnError)
                Marshal.ThrowExceptionForHR(hr);

            if (hr != 0) return null;       // other error, cancel

            // A non-zero result from GetResult falls through to the final null.
            if (dlg.GetResult(out var resultItem) == 0)
            {

                int hrName = resultItem.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out string? path);

                if (hrName != 0 && throwOnError)
                    Marshal.ThrowExceptionForHR(hrName);

                if (hrName != 0) return null;   // no file-system path (device, virtual folder)

                // SelectedFilePath is not reset on any of the null paths, so after a cancel it can
                // still hold an earlier run's value.
                SelectedFilePath = path;
                return true;
            }

            return null; // unknown
        }
    }

    internal partial class FilePicker
    {
        // --- COM classes of the shell dialogs ---------------------------------
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
        private class FileSaveDialog
        {
        }

        /// <summary>
        /// Flags ORed into the dialog's current options by ShowFolderDialog.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x20;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint FOS_ALLOWMULTISELECT = 0x200;

        // Shows the open dialog in folder mode (FOS_PICKFOLDERS) for a FolderPicker
        private protected static bool? ShowFolderDialog(FolderPicker picker, IntPtr owner, bool throwOnError)
        {
            var dlg = (IFileDialog)new FileOpenDialog();

            // Reading the current options first and ORing the flags in keeps the dialog's
            // defaults; FOS_PICKFOLDERS turns the open dialog into a folder chooser.
            dlg.GetOptions(out uint options);
            options |= FOS_PICKFOLDERS;
            if (picker.ForceFileSystem) options |= FOS_FORCEFILESYSTEM;
            if (picker.Multiselect) options |= FOS_ALLOWMULTISELECT;
            dlg.SetOptions(options);

            if (!string.IsNullOrEmpty(picker.Title))
                dlg.SetTitle(picker.Title);

            // SetFolder forces the starting folder even when the shell remembers a different one,
            // unlike SetDefaultFolder in the file dialog path.
            if (!string.IsNullOrEmpty(picker.InputPath) &&
                SHCreateItemFromParsingName(picker.InputPath, null, typeof(IShellItem).GUID, out var folder) == 0)
            {
                dlg.SetFolder(folder);
            }

            // Same owner fallback as FilePicker.ShowDialog: the process main window first, then
            // the desktop window.
            if (owner == IntPtr.Zero)
            {
                owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner == IntPtr.Zero)
                    owner = GetDesktopWindow();
            }

            int hr = dlg.Show(owner);

            if (hr == ERROR_CANCELLED) return null; // user canceled

            if (hr != 0 && throwOnError)
                Marshal.ThrowExceptionForHR(hr);

            if (hr != 0 || dlg.GetResult(out var resultItem) != 0) return null;

            if (resultItem.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out string? path) != 0) return null; // no file-system path

            // The path goes to the FolderPicker's ResultPath, not SelectedFilePath, which is why
            // FileDialogHelper reads ResultPath.
            picker.ResultPath = path;
            return true;
        }
    }

    /// <summary>
    /// Holds the folder-dialog settings and result; overriding the IntPtr ShowDialog routes both
    /// ShowDialog overloads to ShowFolderDialog.
    /// </summary>
    internal class FolderPicker : FilePicker
    {
        internal string? Title { get; set; }
        internal string? InputPath { get; set; }
        internal bool ForceFileSystem { get; set; }
        internal bool Multiselect { get; set; }
        internal string? ResultPath { get; set; }

        internal override bool? ShowDialog(IntPtr owner, bool throwOnError = false)
        {
            return ShowFolderDialog(this, owner, throwOnError);
        }
    }
}
