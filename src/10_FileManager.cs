/*
 * Provides a single process-wide instance that works out per-Revit-version folders and writes,
 * reads and deletes whole files under named system mutexes. Initialize must be called once with
 * the UIControlledApplication before Instance is read. That call fixes BaseFolder, ConfigsFolder
 * and TempFolder from the local application data folder and the Revit version number. Each file
 * operation derives a mutex name from a SHA-256 hash of the exact path string, waits up to ten
 * seconds for it, does its work and releases it in finally. Other processes that use the same
 * naming scheme therefore take turns on that path. Failures are logged and reported through the
 * return value instead of being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;

namespace SOLRONIX
{
    /// <summary>
    /// The debugger steps over members of this class instead of into them.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public sealed class FileManager
    {
        /// <summary>
        /// Set once by Initialize under _instanceLock and null until then, which makes Instance
        /// throw.
        /// </summary>
        private static FileManager _instance;
        private static readonly object _instanceLock = new object();

        public enum AddinResource
        {
            SharedParameterDefinition, 
            Source, 
            SplitPointFamily
        }

        static readonly Mutex GlobalMutex = new Mutex();

        public string VersionNumber { get; private set; }
        public string BaseFolder { get; private set; }
        public string ConfigsFolder { get; private set; }
        public string TempFolder { get; private set; }

        private FileManager(UIControlledApplication uiApp)
        {
            // Initialize never passes null here, but a null argument would leave every folder
            // property null.
            if (uiApp is null) return;

            this.VersionNumber = uiApp.ControlledApplication.VersionNumber;

            // Example: with Revit version 2024 the base folder ends in ...\2024, and configs and
            // temp sit directly beneath it, so each Revit version keeps its own files.
            this.BaseFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Globals.AppCategory,
                    Globals.AppName,
                    VersionNumber);

            this.ConfigsFolder = System.IO.Path.Combine(BaseFolder, "configs");
            this.TempFolder = System.IO.Path.Combine(BaseFolder, "temp");
            Logger.Write("FileManager initialisiert");
        }

        public static FileManager Instance
        {
            get
            {
                // There is no lazy creation here, because the constructor needs the Revit
                // application, so callers must have run Initialize first.
                if (_instance == null)
                {
                    throw new InvalidOperationException("FileManager is not initialized. Call FileManager.Initialize() first.");
                }
                return _instance;
            }
        }

        public static void Initialize(UIControlledApplication uiApp)
        {
            // The lock makes the check and the creation atomic, so concurrent callers cannot build
            // two instances; a second call throws instead of replacing the existing instance.
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    if (uiApp is not null)
                    {
                        _instance = new FileManager(uiApp);
                    }
                    else
                    {
                        throw new InvalidOperationException("FileManager kann nicht initialisiert werden. UiApp is null.");
                    }
                }
                else
                {
                    throw new InvalidOperationException("FileManager ist bereits initialisiert");
                }
            }
        }

        /// <summary>
        /// Writes content as the entire file and returns true on success. With overwrite false, an
        /// existing file is left untouched and false is returned. The folder is created before the
        /// mutex is taken. Exceptions inside the guarded block are logged and yield false.
        /// </summary>
        public bool WriteFile(string path, string content, bool overwrite = true)
        {
            string mutexName = GetGlobalMutexName(path);

            // The mutex is opened without initial ownership, so ownership comes only from WaitOne.
            // hasMutex records that ownership so finally releases only a mutex this thread holds,
            // since ReleaseMutex throws otherwise.
            using (var mutex = new Mutex(false, mutexName))
            {
                bool hasMutex = false;
                try
                {
                    // Ordner prüfen & ggf. erstellen
                    string folderPath = Path.GetDirectoryName(path);
                    if (!Directory.Exists(folderPath))
                    {
                        var di = Directory.CreateDirectory(folderPath);

                        if (di.Exists) { Logger.Write("Directory created: " + folderPath); }
                        else
                        {
                            Logger.Write("Ordner " + folderPath + " konnte nicht erstellt werden", LogLevel.Error);
                            return false;
                        }
                    }

                    // Mutex anfordern
                    try
                    {
                        // Waits at most ten seconds for another holder of the same name; on
                        // timeout nothing is written.
                        if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                        {
                            Logger.Write("Kein Mutex für die Datei erhalten: " + path, LogLevel.Error);
                            return false;
                        }
                        hasMutex = true;
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still hands ownership to this thread, so it must be
                        // released like a normal acquisition; the previous holder may have stopped
                        // partway through its file work.
                        hasMutex = true;
                        Logger.Write("Verlassenen Mutex für " + path + " erhalten.");
                    }

                    // Checked only after the mutex is held, so other callers using the same mutex
                    // cannot change the answer before the file is opened.
                    bool fileExists = File.Exists(path);

                    // Falls overwrite = false und Datei existiert → Abbruch
                    if (fileExists && !overwrite)
                    {
                        Logger.Write("Datei existiert bereits und das Überschreiben ist deaktiviert: " + path, LogLevel.Error);
                        return false;
                    }

                    // Bestimme den FileMode:
                    // - Wenn overwrite = true und Datei existiert, dann Truncate (FileMode.Truncate)
                    // - Wenn Datei existiert, overwrite = false → Abbruch (vorher schon behandelt)
                    // - Wenn Datei existiert, overwrite = true → Truncate (FileMode.Truncate)
                    // - Wenn Datei nicht existiert → Create (FileMode.Create)
                    FileMode mode = fileExists ? FileMode.Truncate : FileMode.Create;

                    // FileShare.Read lets readers open the file while it is being written; both
                    // modes start from an empty file, so the old content is fully replaced.
                    using (var fs = new FileStream(path, mode, FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(fs))
                    {
                        // StreamWriter defaults to UTF-8 without a byte order mark, and disposing
                        // it flushes the text before the mutex is released in finally.
                        writer.Write(content);
                    }

                    if (fileExists)
                    {
                        Logger.Write("Dateiinhalt wurde überschrieben: " + path);
                    }
                    else
                    {
                        Logger.Write("Datei wurde neu erstellt: " + path);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    return false;
                }
                finally
                {
                    if (hasMutex)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the whole file text, or an empty string on timeout, a missing file or an
        /// exception, so the result alone cannot tell an empty file from a failure.
        /// </summary>
        public string ReadFile(string path)
        {
            string mutexName = GetGlobalMutexName(path);

            using (var mutex = new Mutex(false, mutexName))
            {
                bool hasMutex = false;
                try
                {
                    try
                    {
                        if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                        {
                            Logger.Write("Kein Mutex für die Datei erhalten: " + path, LogLevel.Error);
                            return string.Empty;
                        }
                        hasMutex = true;
                    }
                    catch (AbandonedMutexException)
                    {
                        hasMutex = true;
                        Logger.Write("Verlassenen Mutex für " + path + " erhalten");
                    }

                    if (!File.Exists(path))
                    {
                        Logger.Write("Datei existiert nicht: " + path, LogLevel.Error);
                        return string.Empty;
                    }

                    // Read while holding the mutex, so a WriteFile on the same path string cannot
                    // truncate the file during the read.
                    return File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    return string.Empty;
                }
                finally
                {
                    if (hasMutex)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes under the same per-path mutex as WriteFile and ReadFile; a missing file is
        /// logged as an error and returns false instead of counting as success.
        /// </summary>
        public bool DeleteFile(string path)
        {
            string mutexName = GetGlobalMutexName(path);

            using (var mutex = new Mutex(false, mutexName))
            {
                bool hasMutex = false;
                try
                {
                    try
                    {
                        if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                        {
                            Logger.Write("Kein Mutex für die Datei erhalten: " + path, LogLevel.Error);
                            return false;
                        }
                        hasMutex = true;
                    }
                    catch (AbandonedMutexException)
                    {
                        hasMutex = true;
                        Logger.Write("Verlassenen Mutex für " + path + " erhalten");
                    }

                    if (!File.Exists(path))
                    {
                        Logger.Write("Datei existiert nicht: " + path, LogLevel.Error);
                        return false;
                    }

                    File.Delete(path);
                    Logger.Write("Datei wurde gelöscht: " + path);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    return false;
                }
                finally
                {
                    if (hasMutex)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Turns the exact path string into a fixed-length name. The 32-byte SHA-256 digest becomes
        /// 64 uppercase hex characters once the dashes from BitConverter are removed, so the name
        /// carries no backslashes from the path. Spellings of the same file that differ in letter
        /// case or relative form give different names and do not share a mutex. The Global prefix
        /// puts the mutex in the machine-wide namespace, across sessions.
        /// </summary>
        private string GetGlobalMutexName(string filePath)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(filePath));
                var hashString = BitConverter.ToString(hash).Replace("-", string.Empty);
                return @"Global\FileMutex_" + hashString;
            }
        }
    }
}
