/*
 * Keeps the add-in's license state and drives its calls to a license server, along with an
 * installer-update flow and bug-report upload. The public entry points UpdateAsync, ActivateAsync,
 * RequestTrialAsync and ReleaseAsync each build a LicenseClientContext from the key passed in, the
 * stored key or the Revit login ID. They call the server through a lazily created LicenseApiClient
 * and pass the resulting LicenseSnapshot to ApplySnapshot. ApplySnapshot is the only code that
 * replaces the shared snapshot and active flag read by IsLicenseActive and IsFeatureAvailable. The
 * license key and bearer token are stored through a SecretService, and the token is also cached in
 * a static field. Update checks and downloads run on the thread pool and reach Revit dialogs
 * through pending fields or one-shot Idling handlers.
 */
using Newtonsoft.Json;
using SOLRONIX;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Security
{
    /// <summary>
    /// All state is static, so every caller in the process shares one snapshot, one cached token
    /// and one set of in-progress flags.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Artifact and variant names sent in the download request that
        /// DownloadLatestInstallerAsync builds.
        /// </summary>
        private const string UPDATE_ARTIFACT_INSTALLER = "installer";

        private const string UPDATE_RELEASE_VARIANT_LATEST = "latest";

        /// <summary>
        /// Guards _startupUpdateCheckStarted so the test and the set of the once-only flag happen
        /// as one step.
        /// </summary>
        private static readonly object _startupUpdateLock =
            new object();

        /// <summary>
        /// Set once and never cleared, so the startup check runs at most once per process, even
        /// when it fails.
        /// </summary>
        private static bool _startupUpdateCheckStarted;

        /// <summary>
        /// Guards the three fields below, which carry update info and download failures from
        /// background tasks to HandleInstallerUpdateOnIdling.
        /// </summary>
        private static readonly object _installerUpdateUiLock =
            new object();

        /// <summary>
        /// Update found by the startup check and not yet shown; it is cleared when taken for a
        /// prompt.
        /// </summary>
        private static InstallerUpdateInfo _pendingInstallerUpdateInfo;

        /// <summary>
        /// True while the prompt dialog is open, so another idling call does not open a second
        /// prompt.
        /// </summary>
        private static bool _installerUpdatePromptActive;

        /// <summary>
        /// Download failure waiting to be shown; HandleInstallerUpdateOnIdling shows it before any
        /// pending prompt.
        /// </summary>
        private static FileDownloadResponse _pendingInstallerDownloadFailedResponse;

        private const int DEFAULT_TIMEOUT_SECONDS = 5;
        /// <summary>
        /// Passed to LicenseApiClient only when EnsureApiClient first creates the client.
        /// </summary>
        private static readonly TimeSpan s_httpTimeout =
    TimeSpan.FromSeconds(DEFAULT_TIMEOUT_SECONDS);

        /// <summary>
        /// Guards only _isActive; _snapshot has its own lock, and ApplySnapshot updates the two one
        /// after the other.
        /// </summary>
        private static readonly object _activeLock = new object();

        /// <summary>
        /// Guards _snapshot and _initialSnapshotCreationStarted, and the writes to _bearerToken in
        /// SaveBearerToken and DeleteBearerToken.
        /// </summary>
        private static readonly object _stateLock = new object();

        /// <summary>
        /// Holds credentials, license key and bearer token under the add-in base directory, created
        /// with LocalMachine data-protection scope.
        /// </summary>
        private static readonly SecretService _secrets =
    new SecretService(
        Globals.AddinBaseDirectory,
        DataProtectionScope.LocalMachine);

        /// <summary>
        /// Mirror of _snapshot.IsActive kept for IsLicenseActive; false until the first
        /// ApplySnapshot.
        /// </summary>
        private static bool _isActive = false;

        /// <summary>
        /// In-memory copy of the stored token. LoadStoredBearerToken fills it only when it is
        /// blank, and SaveBearerToken and DeleteBearerToken keep it in step with storage.
        /// </summary>
        private static string _bearerToken;

        /// <summary>
        /// Created on the first EnsureApiClient call and reused for every later request.
        /// </summary>
        private static LicenseApiClient _apiClient;

        /// <summary>
        /// Starts with Status Unknown, so IsFeatureAvailable answers false until a server-backed
        /// snapshot is applied.
        /// </summary>
        private static LicenseSnapshot _snapshot =
    new LicenseSnapshot();

        /// <summary>
        /// Shared by ActivateInternalAsync and RequestTrialInternalAsync: while it is set, either
        /// one returns a local Unknown snapshot instead of calling the server.
        /// </summary>
        private static volatile bool _activationInProgress = false;

        /// <summary>
        /// Set by ReleaseAsync for its whole run; a second release during that time gets a local
        /// Unknown snapshot.
        /// </summary>
        private static volatile bool _deactivationInProgress = false;

        /// <summary>
        /// Lets StartInitialSnapshotCreation run UpdateAsync at most once.
        /// </summary>
        private static volatile bool _initialSnapshotCreationStarted = false;

        /// <summary>
        /// Starts at most one background check for a newer installer. A found update is only stored
        /// in _pendingInstallerUpdateInfo, and HandleInstallerUpdateOnIdling shows the prompt
        /// later.
        /// </summary>
        public static void StartInstallerUpdateCheckOnStartup(CancellationToken ct = default)
        {
            // IsStartupUpdateCheckEnabled returns a constant false, so the method returns here
            // before the once-only flag is set.
            if (!IsStartupUpdateCheckEnabled())
            {
                Logger.Write(
                    "Installer update check on startup is disabled.",
                    LogLevel.Debug);

                return;
            }

            lock (_startupUpdateLock)
            {
                if (_startupUpdateCheckStarted)
                {
                    Logger.Write(
                        "Installer update check on startup was already started.",
                        LogLevel.Debug);

                    return;
                }

                // The flag is set before the task starts, so a later call does not retry a failed
                // or cancelled check.
                _startupUpdateCheckStarted = true;
            }

            // The task is discarded, and every exception is caught and logged inside it. If ct is
            // already cancelled, Task.Run does not run the delegate.
            _ = Task.Run(async () =>
            {
                try
                {
                    InstallerUpdateInfo updateInfo =
                        await TryLoadInstallerUpdateInfoAsync(ct)
                            .ConfigureAwait(false);

                    // Null covers a failed server call, a missing installer artifact, versions
                    // that cannot be parsed and a version that is not newer.
                    if (updateInfo == null || !updateInfo.IsUpdateAvailable)
                    {
                        return;
                    }

                    // Only the latest result is kept; storing again overwrites an update that was
                    // not yet shown.
                    lock (_installerUpdateUiLock)
                    {
                        _pendingInstallerUpdateInfo = updateInfo;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }, ct);
        }

        /// <summary>
        /// Moves pending update state from background tasks into Revit dialogs. A pending download
        /// failure is shown first; otherwise at most one update prompt opens per pending result.
        /// </summary>
        internal static void HandleInstallerUpdateOnIdling()
        {
            FileDownloadResponse downloadFailedResponse = null;
            InstallerUpdateInfo updateInfo = null;

            // Each pending item is taken and cleared under the lock, so it is shown once even if
            // this method is entered again.
            lock (_installerUpdateUiLock)
            {
                if (_pendingInstallerDownloadFailedResponse != null)
                {
                    downloadFailedResponse =
                        _pendingInstallerDownloadFailedResponse;

                    _pendingInstallerDownloadFailedResponse = null;
                }
                else if (!_installerUpdatePromptActive &&
                    _pendingInstallerUpdateInfo != null)
                {
                    updateInfo = _pendingInstallerUpdateInfo;
                    _pendingInstallerUpdateInfo = null;
                    _installerUpdatePromptActive = true;
                }
            }

            if (downloadFailedResponse != null)
            {
                ShowInstallerDownloadFailedDialog(
                    downloadFailedResponse);

                return;
            }

            if (updateInfo == null)
            {
                return;
            }

            bool userAccepted;

            // The finally block clears the flag even if the dialog throws, so later prompts are
            // not blocked.
            try
            {
                userAccepted = ShowInstallerUpdatePrompt(updateInfo);
            }
            finally
            {
                lock (_installerUpdateUiLock)
                {
                    _installerUpdatePromptActive = false;
                }
            }

            if (!userAccepted)
            {
                Logger.Write(
                    "User declined installer update.",
                    LogLevel.Info);

                return;
            }

            // The download runs on the thread pool with no cancellation. A failure is stored for
            // the next call of this method to show, so no dialog is opened from the background
            // task.
            _ = Task.Run(async () =>
            {
                try
                {
                    FileDownloadResponse downloadResponse =
                        await DownloadLatestInstallerAsync(
                            updateInfo.LatestVersion,
                            CancellationToken.None)
                            .ConfigureAwait(false);

                    // A success without a file path also counts as a failure.
                    if (!downloadResponse.Success ||
                        string.IsNullOrWhiteSpace(downloadResponse.FilePath))
                    {
                        Logger.Write(
                            "Installer download failed. Code: " +
                            downloadResponse.Code +
                            ".",
                            LogLevel.Warning);

                        lock (_installerUpdateUiLock)
                        {
                            _pendingInstallerDownloadFailedResponse =
                                downloadResponse;
                        }

                        return;
                    }

                    // StartInstaller throws FileNotFoundException when the file is missing; the
                    // catch below turns that into a download_failed entry.
                    StartInstaller(downloadResponse.FilePath);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);

                    lock (_installerUpdateUiLock)
                    {
                        // The exception text becomes the message shown by
                        // ShowInstallerDownloadFailedDialog.
                        _pendingInstallerDownloadFailedResponse =
                            new FileDownloadResponse
                            {
                                Success = false,
                                Code = "download_failed",
                                Message = ex.Message
                            };
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as the accept path of HandleInstallerUpdateOnIdling, with three differences.
        /// The prompt opens on the calling thread, the download honours ct, and failure dialogs go
        /// through RunOnceOnRevitIdling instead of the pending field.
        /// </summary>
        private static void PromptDownloadAndRunInstallerUpdate(
            InstallerUpdateInfo updateInfo,
            CancellationToken ct)
        {
            bool userAccepted = ShowInstallerUpdatePrompt(updateInfo);

            if (!userAccepted)
            {
                Logger.Write(
                    "User declined installer update.",
                    LogLevel.Info);

                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    FileDownloadResponse downloadResponse =
                        await DownloadLatestInstallerAsync(
                            updateInfo.LatestVersion,
                            ct)
                            .ConfigureAwait(false);

                    if (!downloadResponse.Success ||
                        string.IsNullOrWhiteSpace(downloadResponse.FilePath))
                    {
                        Logger.Write(
                            "Installer download failed. Code: " +
                            downloadResponse.Code +
                            ".",
                            LogLevel.Warning);

                        // The task runs off Revit's main thread, so the dialog waits for the next
                        // Idling event.
                        RunOnceOnRevitIdling(() =>
                        {
                            ShowInstallerDownloadFailedDialog(
                                downloadResponse);
                        });

                        return;
                    }

                    StartInstaller(downloadResponse.FilePath);
                }
                catch (OperationCanceledException ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);

                    RunOnceOnRevitIdling(() =>
                    {
                        ShowInstallerDownloadFailedDialog(
                            new FileDownloadResponse
                            {
                                Success = false,
                                Code = "download_failed",
                                Message = ex.Message
                            });
                    });
                }
            }, ct);
        }

        /// <summary>
        /// Runs action once on the next Revit Idling event. That event fires on Revit's main
        /// thread, where TaskDialog can be shown.
        /// </summary>
        private static void RunOnceOnRevitIdling(Action action)
        {
            if (action == null)
            {
                return;
            }

            // Without the UIControlledApplication there is no event to hook, so the action is
            // dropped after a warning.
            if (Globals.UIConApp == null)
            {
                Logger.Write(
                    "Cannot run action on Revit Idling because UIControlledApplication is not available.",
                    LogLevel.Warning);

                return;
            }

            // Declared as null first so the lambda can refer to itself to unsubscribe.
            EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> handler = null;

            handler =
                (sender, args) =>
                {
                    try
                    {
                        // Unsubscribing before running the action keeps the handler one-shot, even
                        // when the action throws.
                        if (Globals.UIConApp != null)
                        {
                            Globals.UIConApp.Idling -= handler;
                        }

                        action();
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Error);
                    }
                };

            Globals.UIConApp.Idling += handler;
        }

        /// <summary>
        /// StartInstallerUpdateCheckOnStartup checks this first; its constant result decides
        /// whether the startup check runs at all.
        /// </summary>
        private static bool IsStartupUpdateCheckEnabled()
        {
            return false;
        }

        /// <summary>
        /// Asks the server for the latest release. It returns update info only when an installer
        /// artifact exists and its version is newer than Globals.AddinVersionNumber; every other
        /// outcome logs and returns null. EnsureApiClient may throw, and the caller catches that.
        /// </summary>
        private static async Task<InstallerUpdateInfo> TryLoadInstallerUpdateInfoAsync(
    CancellationToken ct)
        {
            Logger.Write(
                "Checking for latest installer release.",
                LogLevel.Info);

            EnsureApiClient();

            LicenseClientContext context =
                CreateContext(null);

            // CreateContext(null) uses the stored key or the login ID. The request goes through
            // PostHmacAsync, so no bearer token is needed.
            LicenseRequest request =
                LicenseRequestFactory.CreateLatestReleaseRequest(
                    context);

            LatestReleaseResponse response =
                await _apiClient.PostHmacAsync<LicenseRequest, LatestReleaseResponse>(
                    "get-latest-release",
                    request,
                    ct)
                    .ConfigureAwait(false);

            if (!response.Success)
            {
                Logger.Write(
                    $"Latest installer release check failed. " +
                    $"HTTP {response.HttpStatusCode}, Code: {response.Code}.",
                    LogLevel.Warning);

                return null;
            }

            if (response.Installer == null ||
                !response.Installer.LatestAvailable)
            {
                Logger.Write(
                    "No latest installer artifact is available.",
                    LogLevel.Info);

                return null;
            }

            // The artifact's own version wins; the response-level version is used only when the
            // artifact's version is blank.
            string latestVersion =
                !string.IsNullOrWhiteSpace(
                    response.Installer.LatestVersion)
                ? response.Installer.LatestVersion
                : response.LatestVersion;

            // An empty current version fails parsing in IsServerVersionNewer, which then reports
            // no update.
            string currentVersion =
                Globals.AddinVersionNumber ?? string.Empty;

            if (!IsServerVersionNewer(
                latestVersion,
                currentVersion))
            {
                Logger.Write(
                    $"No newer installer release available. Current: {currentVersion}, Latest: {latestVersion}.",
                    LogLevel.Info);

                return null;
            }

            Logger.Write(
                $"New installer release available. Current: {currentVersion}, Latest: {latestVersion}.",
                LogLevel.Info);

            return new InstallerUpdateInfo
            {
                IsUpdateAvailable = true,
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion
            };
        }

        /// <summary>
        /// Carries the versions from the check to the prompt text and the download file name.
        /// </summary>
        private sealed class InstallerUpdateInfo
        {
            public bool IsUpdateAvailable { get; set; }

            public string CurrentVersion { get; set; }

            public string LatestVersion { get; set; }
        }

        private static async Task<FileDownloadResponse> DownloadLatestInstallerAsync(
            string latestVersion,
            CancellationToken ct)
        {
            EnsureApiClient();

            LicenseClientContext context =
                CreateContext(null);

            DownloadRequest request =
                LicenseRequestFactory.CreateDownloadRequest(
                    context,
                    UPDATE_ARTIFACT_INSTALLER,
                    UPDATE_RELEASE_VARIANT_LATEST);

            // The product name becomes a folder name, so it is sanitised; a null or blank name
            // gives rex.
            string productDirectory =
                CreateSafeFileSystemName(
                    Globals.AddinLongProductName,
                    "rex");

            string directory =
                Path.Combine(
                    Path.GetTempPath(),
                    productDirectory,
                    "updates");

            string fallbackFileName =
                CreateFallbackInstallerFileName(latestVersion);

            return await _apiClient.PostHmacDownloadAsync<DownloadRequest>(
                    "download",
                    request,
                    directory,
                    fallbackFileName,
                    ct)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Example: product name "Addin" and version "2.1.0" give "Addin-installer-2.1.0.exe". A
        /// blank version gives "Addin-installer.exe", and a missing product name gives
        /// "rex-installer.exe".
        /// </summary>
        private static string CreateFallbackInstallerFileName(
            string latestVersion)
        {
            string productName =
                CreateSafeFileSystemName(
                    Globals.AddinLongProductName,
                    "rex");

            string versionPart =
                string.IsNullOrWhiteSpace(latestVersion)
                    ? string.Empty
                    : "-" + latestVersion;

            return
                productName +
                "-installer" +
                versionPart +
                ".exe";
        }

        /// <summary>
        /// Replaces every invalid file-name or path character with '_' and uses the fallback when
        /// the input or the result is blank. Example: "A:B/C" becomes "A_B_C" on Windows, where ':'
        /// and '/' are invalid in file names.
        /// </summary>
        private static string CreateSafeFileSystemName(
            string value,
            string fallback)
        {
            string result =
                string.IsNullOrWhiteSpace(value)
                    ? fallback
                    : value;

            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalidChar, '_');
            }

            foreach (char invalidChar in Path.GetInvalidPathChars())
            {
                result = result.Replace(invalidChar, '_');
            }

            // Whitespace-only input already took the fallback above; this checks the result again
            // after replacement.
            return
                string.IsNullOrWhiteSpace(result)
                    ? fallback
                    : result;
        }

        /// <summary>
        /// Shows a Yes/No TaskDialog with the installed and new versions. Only Yes counts as
        /// acceptance, so closing the dialog any other way means decline. It must run on Revit's
        /// main thread.
        /// </summary>
        private static bool ShowInstallerUpdatePrompt(
            InstallerUpdateInfo updateInfo)
        {
            var dialog =
                new Autodesk.Revit.UI.TaskDialog(
                    Globals.AddinLongProductName ?? "Update")
                {
                    MainInstruction =
                        "Ein Update ist verfügbar.",
                    MainContent =
                        $"Installierte Version: {updateInfo.CurrentVersion}\n" +
                        $"Neue Version: {updateInfo.LatestVersion}\n\n" +
                        "Möchtest du den Installer jetzt herunterladen und starten? Das Add-in wird beim nächsten Start von Revit aktualisiert geladen.",
                    CommonButtons =
                        Autodesk.Revit.UI.TaskDialogCommonButtons.Yes |
                        Autodesk.Revit.UI.TaskDialogCommonButtons.No,
                    DefaultButton =
                        Autodesk.Revit.UI.TaskDialogResult.Yes
                };

            Autodesk.Revit.UI.TaskDialogResult result =
                dialog.Show();

            return result == Autodesk.Revit.UI.TaskDialogResult.Yes;
        }

        /// <summary>
        /// A null response shows only the generic sentence. Otherwise the server code and message
        /// are appended, and a null code or message prints as empty text.
        /// </summary>
        private static void ShowInstallerDownloadFailedDialog(
            FileDownloadResponse response)
        {
            string details =
                response == null
                    ? "Der Installer konnte nicht heruntergeladen werden."
                    : "Der Installer konnte nicht heruntergeladen werden.\n\n" +
                      "Server-Code: " +
                      response.Code +
                      "\n" +
                      response.Message;

            Autodesk.Revit.UI.TaskDialog.Show(
                Globals.AddinLongProductName ?? "Update",
                details);
        }

        /// <summary>
        /// Launches the downloaded file through the shell because UseShellExecute is true.
        /// Process.Start returns without waiting for the installer to finish.
        /// </summary>
        private static void StartInstaller(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) ||
                !File.Exists(filePath))
            {
                throw new FileNotFoundException(
                    "Downloaded installer file was not found.",
                    filePath);
            }

            ProcessStartInfo startInfo =
                new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                };

            Process.Start(startInfo);

            Logger.Write(
                "Installer started: " + filePath,
                LogLevel.Info);
        }

        private static bool IsServerVersionNewer(
    string latestVersion,
    string currentVersion)
        {
            if (!TryParseVersionParts(
                latestVersion,
                out int[] latestParts))
            {
                Logger.Write(
                    "Latest installer version could not be parsed: " +
                    latestVersion,
                    LogLevel.Warning);

                return false;
            }

            if (!TryParseVersionParts(
                currentVersion,
                out int[] currentParts))
            {
                Logger.Write(
                    "Current add-in version could not be parsed: " +
                    currentVersion,
                    LogLevel.Warning);

                return false;
            }

            // Both arrays always have four slots, because TryParseVersionParts allocates four and
            // leaves missing parts at 0.
            for (int i = 0; i < 4; i++)
            {
                if (latestParts[i] > currentParts[i])
                {
                    return true;
                }

                if (latestParts[i] < currentParts[i])
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Parses one to four dot-separated numbers and drops any suffix from the first '-' or '+'.
        /// Example: " 2.4.1-beta+7 " trims to "2.4.1-beta+7", is cut to "2.4.1" and yields
        /// [2,4,1,0].
        /// </summary>
        private static bool TryParseVersionParts(
            string versionText,
            out int[] parts)
        {
            // parts is allocated before any check, so callers always receive a four-slot array,
            // even on failure.
            parts = new int[4];

            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            string normalized = versionText.Trim();

            int suffixIndex =
                normalized.IndexOfAny(
                    new[] { '-', '+' });

            if (suffixIndex >= 0)
            {
                normalized =
                    normalized.Substring(0, suffixIndex);
            }

            string[] rawParts =
                normalized.Split('.');

            // Split always yields at least one element, so only more than four parts fails here;
            // "1.2.3.4.5" is rejected.
            if (rawParts.Length == 0 ||
                rawParts.Length > 4)
            {
                return false;
            }

            for (int i = 0; i < rawParts.Length; i++)
            {
                // NumberStyles.None accepts digits only. Empty parts ("1..2"), signs, inner spaces
                // ("1. 2") and values above int.MaxValue all fail.
                if (!int.TryParse(
                    rawParts[i],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int number))
                {
                    return false;
                }

                parts[i] = number;
            }

            return true;
        }

        /// <summary>
        /// Reads the flag that ApplySnapshot writes; false until the first snapshot is applied.
        /// </summary>
        public static bool IsLicenseActive()
        {
            lock (_activeLock)
            {
                return _isActive;
            }
        }

        /// <summary>
        /// True only when the current snapshot is active (Valid or Trial) and its Features map
        /// holds featureKey with the value true. A missing key counts as unavailable.
        /// </summary>
        public static bool IsFeatureAvailable(string featureKey)
        {
            if (string.IsNullOrWhiteSpace(featureKey))
            {
                return false;
            }

            lock (_stateLock)
            {
                if (_snapshot == null)
                {
                    return false;
                }

                if (!_snapshot.IsActive)
                {
                    return false;
                }

                if (_snapshot.Features == null)
                {
                    return false;
                }

                return _snapshot.Features.TryGetValue(featureKey, out bool value) && value;
            }
        }

        /// <summary>
        /// Runs UpdateAsync once in the background with no key and no cancellation. The outcome
        /// reaches callers only through the applied snapshot, and anything UpdateAsync rethrows is
        /// logged.
        /// </summary>
        internal static void StartInitialSnapshotCreation()
        {
            lock (_stateLock)
            {
                if (_initialSnapshotCreationStarted)
                {
                    Logger.Write(
                        "Initial snapshot creation was already started.",
                        LogLevel.Debug);

                    return;
                }

                _initialSnapshotCreationStarted = true;
            }

            Task.Run(async () =>
            {
                try
                {
                    Logger.Write(
                        "Initial snapshot creation started.",
                        LogLevel.Info);

                    await UpdateAsync()
                        .ConfigureAwait(false);

                    Logger.Write(
                        "Initial snapshot creation completed.",
                        LogLevel.Info);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            });
        }

        /// <summary>
        /// Returns the current snapshot reference under the state lock.
        /// </summary>
        private static LicenseSnapshot GetSnapshot()
        {
            lock (_stateLock)
            {
                return _snapshot;
            }
        }

        /// <summary>
        /// Main refresh path. It first tries the stored bearer token and falls back to a full
        /// activation only when that yields no snapshot. Exceptions other than cancellation become
        /// a local Unknown snapshot, so a failed update also clears the active flag.
        /// </summary>
        public static async Task<LicenseSnapshot> UpdateAsync(
            string newLicenseKey = null,
            CancellationToken ct = default)
        {
            try
            {
                Logger.Write("Starting license update.", LogLevel.Info);

                // Throws when no credentials exist; the general catch then applies an Unknown
                // snapshot.
                EnsureApiClient();

                LicenseClientContext context = CreateContext(newLicenseKey);

                // Must run before the token is loaded: a changed key deletes the token, so the
                // token is not validated for the wrong key.
                HandleLicenseKeyChange(context);

                // Loads from storage only when the cached token is blank. A token deleted just
                // above is also cleared from the cache, so it stays gone.
                LoadStoredBearerToken();

                LicenseSnapshot snapshot =
                    await TryValidateStoredTokenAsync(context, ct).ConfigureAwait(false);

                // A non-null result is either an active state or a final failure; both are applied
                // without trying activation.
                if (snapshot != null)
                {
                    return ApplySnapshot(snapshot);
                }

                if (!context.HasExplicitLicenseKey)
                {
                    Logger.Write(
                        "No valid token available. Activating stored or user-based license key to load a server-backed state.",
                        LogLevel.Info);
                }

                // ActivateInternalAsync deletes the stored token before calling the server. It
                // returns a local Unknown snapshot if another activation is running.
                snapshot =
                    await ActivateInternalAsync(context, ct).ConfigureAwait(false);

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                // Rebuilds the context because the one from the try block is out of scope; this
                // reads the stored key again.
                LicenseClientContext context = CreateContext(newLicenseKey);

                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                        context,
                        LicenseState.Unknown,
                        "License update failed.");

                return ApplySnapshot(snapshot);
            }
        }

        /// <summary>
        /// Activates with licenseKey marked explicit even when it is blank. Example: a blank key
        /// with stored key "K" gives context key "K", which is saved again. A blank key with no
        /// stored key and no login ID gives an empty key, and
        /// PrepareStoredLicenseBeforeActivationAttempt then deletes the stored key.
        /// </summary>
        public static async Task<LicenseSnapshot> ActivateAsync(
            string licenseKey,
            CancellationToken ct = default)
        {
            try
            {
                EnsureApiClient();

                LicenseClientContext context = CreateContext(licenseKey);
                context.HasExplicitLicenseKey = true;

                LicenseSnapshot snapshot =
                    await ActivateInternalAsync(context, ct).ConfigureAwait(false);

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                LicenseClientContext context = CreateContext(licenseKey);

                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                        context,
                        LicenseState.Unknown,
                        "License activation failed.");

                return ApplySnapshot(snapshot);
            }
        }

        /// <summary>
        /// Like ActivateAsync, but sends a trial request with the trimmed email and company; null
        /// inputs become empty strings.
        /// </summary>
        public static async Task<LicenseSnapshot> RequestTrialAsync(
            string licenseKey,
            string userEmail,
            string userCompany,
            CancellationToken ct = default)
        {
            try
            {
                EnsureApiClient();

                LicenseClientContext context = CreateContext(licenseKey);
                context.HasExplicitLicenseKey = true;
                context.UserEmail = userEmail?.Trim() ?? string.Empty;
                context.UserCompany = userCompany?.Trim() ?? string.Empty;
                context.AppVersion = Globals.AddinVersionNumber;

                LicenseSnapshot snapshot =
                    await RequestTrialInternalAsync(context, ct).ConfigureAwait(false);

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                LicenseClientContext context = CreateContext(licenseKey);

                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                        context,
                        LicenseState.Unknown,
                        "Trial license request failed.");

                return ApplySnapshot(snapshot);
            }
        }

        /// <summary>
        /// Asks the server to deactivate using the bearer token. When the call succeeds or the
        /// response code calls for it, the token is removed locally. A successful response forces
        /// the applied status to Inactive, whatever state the response mapped to.
        /// </summary>
        public static async Task<LicenseSnapshot> ReleaseAsync(CancellationToken ct = default)
        {
            // While a release runs, a second call applies a local Unknown snapshot, which also
            // clears the active flag.
            if (_deactivationInProgress)
            {
                Logger.Write(
                    "Deactivation already in progress.",
                    LogLevel.Warning);

                LicenseClientContext context = CreateContext(null);

                LicenseSnapshot busySnapshot =
                    LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                        context,
                        LicenseState.Unknown,
                        "Deactivation already in progress.");

                return ApplySnapshot(busySnapshot);
            }

            _deactivationInProgress = true;

            try
            {
                Logger.Write(
                    "Starting license release.",
                    LogLevel.Info);

                EnsureApiClient();

                LicenseClientContext context =
                    CreateContext(null);

                LoadStoredBearerToken();

                // Without a token nothing is sent. The stored token is still deleted and Inactive
                // is applied, so the add-in counts as released.
                if (string.IsNullOrWhiteSpace(_bearerToken))
                {
                    Logger.Write(
                        "No bearer token available. Nothing to release.",
                        LogLevel.Info);

                    DeleteBearerToken();

                    LicenseSnapshot snapshotWithoutToken =
                        LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                            context,
                            LicenseState.Inactive,
                            "No local activation token available.");

                    return ApplySnapshot(snapshotWithoutToken);
                }

                LicenseRequest request =
                    LicenseRequestFactory.CreateLicenseRequest(context);

                LicenseApiResponse response =
                    await _apiClient.PostBearerAsync<LicenseRequest, LicenseApiResponse>(
                        "deactivate",
                        request,
                        _bearerToken,
                        ct)
                        .ConfigureAwait(false);

                // A failed response whose code does not call for deletion keeps the token, so a
                // later release can retry with it.
                if (response.Success ||
                    LicenseStateMapper.ShouldDeleteBearerToken(response.Code))
                {
                    DeleteBearerToken();

                    Logger.Write(
                        "Bearer token deleted after release.",
                        LogLevel.Info);
                }

                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateFromResponse(
                        context,
                        response,
                        null);

                if (response.Success)
                {
                    snapshot.Status = LicenseState.Inactive;
                }

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                LicenseClientContext context = CreateContext(null);

                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                        context,
                        LicenseState.Unknown,
                        "License release failed.");

                return ApplySnapshot(snapshot);
            }
            finally
            {
                _deactivationInProgress = false;

                Logger.Write(
                    "Deactivation routine finished.",
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Sends a bug report through PostMultipartHmacAsync and attaches the log file only when
        /// GetBugReportLogFilePath approves it. A blank message returns a local invalid_message
        /// failure without any network call. Exceptions other than cancellation become
        /// bugreport_failed.
        /// </summary>
        internal static async Task<ServerResponseBase> SendBugReportAsync(
    string message,
    bool includeLogFile,
    CancellationToken ct = default)
        {
            try
            {
                Logger.Write(
                    "Sending bug report.",
                    LogLevel.Info);

                if (string.IsNullOrWhiteSpace(message))
                {
                    return CreateLocalBugReportFailure(
                        "invalid_message",
                        "Bug report message is empty.");
                }

                EnsureApiClient();

                LicenseClientContext context =
                    CreateContext(null);

                BugReportRequest request =
                    LicenseRequestFactory.CreateBugReportRequest(
                        context,
                        message);

                string logFilePath =
                    GetBugReportLogFilePath(includeLogFile);

                ServerResponseBase response =
                    await _apiClient.PostMultipartHmacAsync<
                        BugReportRequest,
                        ServerResponseBase>(
                            "bugreport",
                            request,
                            logFilePath,
                            ct)
                        .ConfigureAwait(false);

                Logger.Write(
                    $"Bug report response: HTTP {response.HttpStatusCode}, Code: {response.Code}.",
                    LogLevel.Info);

                return response;
            }
            catch (OperationCanceledException ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);

                return CreateLocalBugReportFailure(
                    "bugreport_failed",
                    "Bug report could not be sent.");
            }
        }

        /// <summary>
        /// Returns the log path to attach, or null when the caller declined, the file is missing,
        /// its extension is not .log (case-insensitive) or it is larger than 20 MB.
        /// </summary>
        private static string GetBugReportLogFilePath(
            bool includeLogFile)
        {
            if (!includeLogFile)
            {
                Logger.Write(
                    "Bug report will be sent without log file.",
                    LogLevel.Info);

                return null;
            }

            Logger.Flush();

            string filePath =
                Logger.LogFilePath;

            if (string.IsNullOrWhiteSpace(filePath) ||
                !File.Exists(filePath))
            {
                Logger.Write(
                    "Bug report log file does not exist.",
                    LogLevel.Warning);

                return null;
            }

            if (!string.Equals(
                Path.GetExtension(filePath),
                ".log",
                StringComparison.OrdinalIgnoreCase))
            {
                Logger.Write(
                    "Bug report log file was skipped because the extension is not .log.",
                    LogLevel.Warning);

                return null;
            }

            FileInfo fileInfo =
                new FileInfo(filePath);

            // 20 × 1024 × 1024 = 20,971,520 bytes. A file of exactly that size is still attached,
            // because the test is strictly greater than.
            const long maxLogFileSizeBytes =
                20L * 1024L * 1024L;

            if (fileInfo.Length > maxLogFileSizeBytes)
            {
                Logger.Write(
                    "Bug report log file was skipped because it exceeds 20 MB.",
                    LogLevel.Warning);

                return null;
            }

            return filePath;
        }

        /// <summary>
        /// Builds a failure in the same shape as a server response, so callers handle local and
        /// remote failures alike; HttpStatusCode stays at its default.
        /// </summary>
        private static ServerResponseBase CreateLocalBugReportFailure(
            string code,
            string message)
        {
            return new ServerResponseBase
            {
                Success = false,
                Code = code,
                Message = message
            };
        }

        /// <summary>
        /// Validates the cached bearer token. It returns an active snapshot, a final-failure
        /// snapshot, or null to send the caller on to activation. Every outcome that is not active
        /// deletes the token, so a rejected token is not validated a second time.
        /// </summary>
        private static async Task<LicenseSnapshot> TryValidateStoredTokenAsync(
            LicenseClientContext context,
            CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(_bearerToken))
            {
                Logger.Write(
                    "No stored bearer token available.",
                    LogLevel.Debug);

                return null;
            }

            Logger.Write(
                "Validating stored bearer token.",
                LogLevel.Info);

            LicenseRequest request =
                LicenseRequestFactory.CreateLicenseRequest(context);

            LicenseApiResponse response =
                await _apiClient.PostBearerAsync<LicenseRequest, LicenseApiResponse>(
                    "validate",
                    request,
                    _bearerToken,
                    ct)
                    .ConfigureAwait(false);

            LicenseSnapshot snapshot =
                LicenseSnapshotFactory.CreateFromResponse(
                    context,
                    response,
                    _bearerToken);

            if (snapshot.IsActive)
            {
                Logger.Write(
                    "Stored bearer token is valid.",
                    LogLevel.Info);

                return snapshot;
            }

            // Checked before IsFinalLicenseFailure, so a code matching both only deletes the token
            // and returns null, which leads UpdateAsync to a fresh activation.
            if (LicenseStateMapper.ShouldDeleteBearerToken(response.Code))
            {
                Logger.Write(
                    "Stored bearer token is no longer usable. Deleting token.",
                    LogLevel.Warning);

                DeleteBearerToken();

                return null;
            }

            // A final failure is returned so UpdateAsync applies it without activating; the stored
            // key may be reset to the login ID first.
            if (LicenseStateMapper.IsFinalLicenseFailure(response.Code))
            {
                Logger.Write(
                    $"Validation returned final license state: {snapshot.Status}.",
                    LogLevel.Info);

                DeleteBearerToken();

                ResetLicenseKeyIfRequired(response, snapshot);

                return snapshot;
            }

            // Any other code also deletes the token and returns null, so the caller falls back to
            // activation.
            Logger.Write(
                "Stored bearer token validation failed. Code: " +
                response.Code +
                ".",
                LogLevel.Warning);

            DeleteBearerToken();

            return null;
        }

        /// <summary>
        /// Gets a fresh token through a token request and validates it at once with the same
        /// request body. It returns null when no token was issued and the failure is not final, and
        /// a snapshot otherwise.
        /// </summary>
        private static async Task<LicenseSnapshot> TryCreateTokenForExistingActivationAsync(
            LicenseClientContext context,
            CancellationToken ct)
        {
            Logger.Write(
                "Trying to create a new bearer token for existing activation.",
                LogLevel.Info);

            LicenseRequest request =
                LicenseRequestFactory.CreateLicenseRequest(context);

            TokenResponse tokenResponse =
                await _apiClient.PostHmacAsync<LicenseRequest, TokenResponse>(
                    "token",
                    request,
                    ct)
                    .ConfigureAwait(false);

            if (!tokenResponse.Success ||
                tokenResponse.Token == null ||
                string.IsNullOrWhiteSpace(tokenResponse.Token.AccessToken))
            {
                Logger.Write(
                    "Token creation failed. Code: " +
                    tokenResponse.Code +
                    ".",
                    LogLevel.Warning);

                // The decision to delete the token here uses ShouldResetLicenseKey, not
                // ShouldDeleteBearerToken.
                if (LicenseStateMapper.ShouldResetLicenseKey(tokenResponse.Code))
                {
                    DeleteBearerToken();
                }

                if (LicenseStateMapper.IsFinalLicenseFailure(tokenResponse.Code))
                {
                    LicenseSnapshot failureSnapshot =
                        LicenseSnapshotFactory.CreateFromResponse(
                            context,
                            tokenResponse,
                            null);

                    ResetLicenseKeyIfRequired(tokenResponse, failureSnapshot);

                    return failureSnapshot;
                }

                return null;
            }

            // The token is stored before validation, so it stays stored if validation reports an
            // inactive state whose code does not call for deletion.
            SaveBearerToken(tokenResponse.Token.AccessToken);

            LicenseApiResponse validateResponse =
                await _apiClient.PostBearerAsync<LicenseRequest, LicenseApiResponse>(
                    "validate",
                    request,
                    tokenResponse.Token.AccessToken,
                    ct)
                    .ConfigureAwait(false);

            LicenseSnapshot snapshot =
                LicenseSnapshotFactory.CreateFromResponse(
                    context,
                    validateResponse,
                    tokenResponse.Token.AccessToken);

            if (!snapshot.IsActive)
            {
                if (LicenseStateMapper.ShouldDeleteBearerToken(validateResponse.Code))
                {
                    DeleteBearerToken();
                }

                ResetLicenseKeyIfRequired(validateResponse, snapshot);
            }

            return snapshot;
        }

        /// <summary>
        /// Makes the activate call and, on an active result, stores both the snapshot's license key
        /// and its token. The in-progress flag stops a second activation or trial request from
        /// running while one is pending, and finally clears it.
        /// </summary>
        private static async Task<LicenseSnapshot> ActivateInternalAsync(
            LicenseClientContext context,
            CancellationToken ct)
        {
            if (_activationInProgress)
            {
                Logger.Write(
                    "Activation already in progress.",
                    LogLevel.Warning);

                return LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                context,
                LicenseState.Unknown,
                "Activation already in progress.");
            }

            _activationInProgress = true;

            try
            {
                Logger.Write(
                    "Activating license.",
                    LogLevel.Info);

                // Runs before the request, so the old token is gone whatever the server answers.
                // An explicit key is saved here, before the outcome is known.
                PrepareStoredLicenseBeforeActivationAttempt(context);

                LicenseRequest request =
                    LicenseRequestFactory.CreateLicenseRequest(context);

                ActivationResponse response =
                    await _apiClient.PostHmacAsync<LicenseRequest, ActivationResponse>(
                        "activate",
                        request,
                        ct)
                        .ConfigureAwait(false);

                // Token?.AccessToken passes null when the response has no token; SaveBearerToken
                // then skips saving.
                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateFromResponse(
                        context,
                        response,
                        response.Token?.AccessToken);

                if (snapshot.IsActive)
                {
                    SaveLicenseKey(snapshot.LicenseKey);
                    SaveBearerToken(snapshot.AccessToken);

                    Logger.Write(
                        "License activation completed.",
                        LogLevel.Info);
                }
                else
                {
                    Logger.Write(
                        $"License activation did not produce an active state: {snapshot.Status}.",
                        LogLevel.Warning);

                    // On a result that is not active, the key may be reset to the login ID. That
                    // changes the snapshot's LicenseKey in place before the snapshot is applied.
                    ResetLicenseKeyIfRequired(response, snapshot);
                }

                return snapshot;
            }
            finally
            {
                _activationInProgress = false;

                Logger.Write(
                    "Activation routine finished.",
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Always deletes the stored token first, then decides about the key. Automatic runs keep
        /// the stored key, an explicit blank key deletes it, and an explicit non-blank key replaces
        /// it.
        /// </summary>
        private static void PrepareStoredLicenseBeforeActivationAttempt(LicenseClientContext context)
        {
            DeleteBearerToken();

            if (context == null)
            {
                Logger.Write(
                    "Stored bearer token deleted before activation attempt. No license context was available.",
                    LogLevel.Warning);

                return;
            }

            if (!context.HasExplicitLicenseKey)
            {
                Logger.Write(
                    "Stored bearer token deleted before automatic activation attempt. Stored license key was kept.",
                    LogLevel.Info);

                return;
            }

            if (string.IsNullOrWhiteSpace(context.LicenseKey))
            {
                DeleteLicenseKey();

                Logger.Write(
                    "Stored license key deleted before activation attempt because the explicit license key was empty.",
                    LogLevel.Warning);

                return;
            }

            SaveLicenseKey(context.LicenseKey);

            Logger.Write(
                "New explicit license key stored before activation attempt. Stored bearer token was deleted.",
                LogLevel.Info);
        }

        /// <summary>
        /// Same guard and saving as ActivateInternalAsync, but it posts to start-trial. It does not
        /// delete the existing token before the request and never resets the license key on
        /// failure.
        /// </summary>
        private static async Task<LicenseSnapshot> RequestTrialInternalAsync(
            LicenseClientContext context,
            CancellationToken ct)
        {
            if (_activationInProgress)
            {
                Logger.Write(
                    "Trial request ignored because another activation is already in progress.",
                    LogLevel.Warning);

                return LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                context,
                LicenseState.Unknown,
                "Activation already in progress.");
            }

            _activationInProgress = true;

            try
            {
                Logger.Write(
                    "Requesting trial license.",
                    LogLevel.Info);

                TrialRequest request =
                    LicenseRequestFactory.CreateTrialRequest(context);

                ActivationResponse response =
                    await _apiClient.PostHmacAsync<TrialRequest, ActivationResponse>(
                        "start-trial",
                        request,
                        ct)
                        .ConfigureAwait(false);

                LicenseSnapshot snapshot =
                    LicenseSnapshotFactory.CreateFromResponse(
                        context,
                        response,
                        response.Token?.AccessToken);

                if (snapshot.IsActive)
                {
                    SaveLicenseKey(snapshot.LicenseKey);
                    SaveBearerToken(snapshot.AccessToken);

                    Logger.Write(
                        "Trial license request completed.",
                        LogLevel.Info);
                }
                else
                {
                    Logger.Write(
                        $"Trial license request did not produce an active state: {snapshot.Status}.",
                        LogLevel.Warning);
                }

                return snapshot;
            }
            finally
            {
                _activationInProgress = false;

                Logger.Write(
                    "Trial request routine finished.",
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Publishes a snapshot: null becomes an Unknown snapshot, then _snapshot and _isActive are
        /// replaced, each under its own lock. Returns the applied object so callers can return it
        /// directly.
        /// </summary>
        private static LicenseSnapshot ApplySnapshot(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                snapshot = new LicenseSnapshot
                {
                    Status = LicenseState.Unknown
                };
            }

            lock (_stateLock)
            {
                _snapshot = snapshot;
            }

            lock (_activeLock)
            {
                _isActive = snapshot.IsActive;
            }

            Logger.Write(
                $"License snapshot applied. State: {snapshot.Status}.",
                LogLevel.Info);

            return snapshot;
        }

        /// <summary>
        /// Bootstraps the secret store and loads credentials on every call, throwing
        /// InvalidOperationException when none exist. The client is created only once, with the
        /// credentials present at that first call.
        /// </summary>
        private static void EnsureApiClient()
        {
            _secrets.EnsureBootstrapped();

            SecretService.CredsDto creds = _secrets.TryLoadCreds();

            if (creds == null)
            {
                throw new InvalidOperationException(
                    "No license server credentials available.");
            }

            if (_apiClient == null)
            {
                _apiClient = new LicenseApiClient(
                    creds,
                    s_httpTimeout);
            }
        }

        /// <summary>
        /// Key precedence: a non-blank newLicenseKey (trimmed), then the stored key, then the Revit
        /// login user ID, then empty. HasExplicitLicenseKey is true only in the first case.
        /// Example: newLicenseKey "  ", no stored key and login ID "u1" give LicenseKey "u1" with
        /// HasExplicitLicenseKey false.
        /// </summary>
        private static LicenseClientContext CreateContext(
    string newLicenseKey)
        {
            string storedLicenseKey =
                _secrets.TryLoadLicenseKey();

            string candidateLicenseKey =
                !string.IsNullOrWhiteSpace(newLicenseKey)
                    ? newLicenseKey.Trim()
                    : storedLicenseKey;

            if (string.IsNullOrWhiteSpace(candidateLicenseKey))
            {
                candidateLicenseKey = Globals.RevitLoginUserId;
            }

            LicenseClientContext context = new LicenseClientContext
            {
                LicenseKey = candidateLicenseKey ?? string.Empty,
                HasExplicitLicenseKey = !string.IsNullOrWhiteSpace(newLicenseKey),

                UserIdentifier = Globals.RevitLoginUserId ?? string.Empty,

                UserName = Globals.RevitUserName ?? string.Empty,

                MachineIdentifier = Environment.MachineName,

                TimezoneId = "Europe/Berlin",

                AppVersion = Globals.AddinVersionNumber
            };

            return context;
        }

        /// <summary>
        /// Saves the context key when it differs from the stored key (ordinal comparison) and
        /// deletes the token tied to the old key. Example: no stored key and login ID "u1" give
        /// context key "u1"; the two differ, so "u1" is saved, the token is deleted and later calls
        /// find them equal. With no stored key and no login ID the key is empty, so null and empty
        /// still differ: nothing is saved, yet the token is deleted on every call.
        /// </summary>
        private static void HandleLicenseKeyChange(LicenseClientContext context)
        {
            string storedLicenseKey =
                _secrets.TryLoadLicenseKey();

            if (string.Equals(
                storedLicenseKey,
                context.LicenseKey,
                StringComparison.Ordinal))
            {
                return;
            }

            Logger.Write(
                "License key changed. Stored bearer token will be deleted.",
                LogLevel.Info);

            SaveLicenseKey(context.LicenseKey);

            DeleteBearerToken();
        }

        /// <summary>
        /// Loads from storage only when the cache is blank, so a token set by SaveBearerToken takes
        /// precedence over the stored copy.
        /// </summary>
        private static void LoadStoredBearerToken()
        {
            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                return;
            }

            _bearerToken =
                _secrets.TryLoadBearerToken();

            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                Logger.Write(
                    "Stored bearer token loaded.",
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Resets the stored key to the login ID when the response code calls for it. The exception
        /// is an inactive code on a key that looks like a multi-seat key that has not expired.
        /// </summary>
        private static void ResetLicenseKeyIfRequired(
            ServerResponseBase response,
            LicenseSnapshot snapshot)
        {
            if (response == null)
            {
                return;
            }

            if (!LicenseStateMapper.ShouldResetLicenseKey(response.Code))
            {
                return;
            }

            if (ShouldKeepInactiveMultiSeatLicenseKey(
                response.Code,
                snapshot))
            {
                Logger.Write(
                    "Stored license key was kept because the inactive state belongs to a still valid multi-seat license.",
                    LogLevel.Info);

                return;
            }

            ResetLicenseKeyToLoginUserId(snapshot);
        }

        /// <summary>
        /// All three tests must pass to keep the key: an inactive code, a multi-seat key and an
        /// expiry that has not passed.
        /// </summary>
        private static bool ShouldKeepInactiveMultiSeatLicenseKey(
            string code,
            LicenseSnapshot snapshot)
        {
            if (!LicenseStateMapper.IsLicenseInactive(code))
            {
                return false;
            }

            if (!HasMultiSeatLicenseKey(snapshot))
            {
                return false;
            }

            return IsLicenseDateStillValid(snapshot);
        }

        /// <summary>
        /// Treats a key as multi-seat when it differs from the login ID (case-insensitive) and any
        /// of three holds: the license type is set and not "single", there is more than one seat,
        /// or seat users are listed. Example: blank type, MaxSeats 1 and no seat users give false.
        /// </summary>
        private static bool HasMultiSeatLicenseKey(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshot.LicenseKey))
            {
                return false;
            }

            if (string.Equals(
                snapshot.LicenseKey,
                Globals.RevitLoginUserId,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(snapshot.LicenseType) &&
                !snapshot.IsUserBased)
            {
                return true;
            }

            if (snapshot.MaxSeats > 1)
            {
                return true;
            }

            if (snapshot.SeatUsers != null &&
                snapshot.SeatUsers.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// No expiry, or one that cannot be parsed, counts as still valid, so the key is kept. The
        /// expiry day is compared with today, and a date equal to today is still valid.
        /// </summary>
        private static bool IsLicenseDateStillValid(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshot.ExpiresOn))
            {
                return true;
            }

            if (DateTimeOffset.TryParse(
                snapshot.ExpiresOn,
                out DateTimeOffset expirationUtc))
            {
                // Compares the calendar date in the parsed value's own offset with today's local
                // date.
                return expirationUtc.Date >= DateTimeOffset.Now.Date;
            }

            if (DateTime.TryParse(
                snapshot.ExpiresOn,
                out DateTime expirationLocal))
            {
                return expirationLocal.Date >= DateTime.Now.Date;
            }

            Logger.Write(
                "License expiration date could not be parsed. Keeping multi-seat license key.",
                LogLevel.Warning);

            return true;
        }

        /// <summary>
        /// Writes the login ID as the stored key and into the snapshot. Without a login ID, the
        /// stored key is deleted and the snapshot's key cleared instead.
        /// </summary>
        private static void ResetLicenseKeyToLoginUserId(LicenseSnapshot snapshot)
        {
            string loginUserId =
                Globals.RevitLoginUserId ?? string.Empty;

            if (string.IsNullOrWhiteSpace(loginUserId))
            {
                DeleteLicenseKey();

                if (snapshot != null)
                {
                    snapshot.LicenseKey = string.Empty;
                }

                Logger.Write(
                    "Stored license key could not be reset because no Revit login user ID is available.",
                    LogLevel.Warning);

                return;
            }

            SaveLicenseKey(loginUserId);

            if (snapshot != null)
            {
                snapshot.LicenseKey = loginUserId;
            }

            Logger.Write(
                "Stored license key reset to Revit login user ID.",
                LogLevel.Info);
        }

        /// <summary>
        /// Blank keys are ignored, so saving never clears the stored key; only DeleteLicenseKey
        /// does that.
        /// </summary>
        private static void SaveLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return;
            }

            _secrets.SaveLicenseKey(licenseKey);
        }

        /// <summary>
        /// Blank tokens are ignored; otherwise storage and the cached field are both updated.
        /// </summary>
        private static void SaveBearerToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            _secrets.SaveBearerToken(token);

            lock (_stateLock)
            {
                _bearerToken = token;
            }
        }

        /// <summary>
        /// Clears storage and cache together, so LoadStoredBearerToken cannot restore the old
        /// token.
        /// </summary>
        private static void DeleteBearerToken()
        {
            _secrets.DeleteBearerTokenIfExists();

            lock (_stateLock)
            {
                _bearerToken = null;
            }
        }

        /// <summary>
        /// After this, CreateContext falls back to the login ID or an empty key.
        /// </summary>
        private static void DeleteLicenseKey()
        {
            _secrets.DeleteLicenseKeyIfExists();

            Logger.Write(
                "Stored license key deleted because the server no longer knows this license.",
                LogLevel.Info);
        }

        /// <summary>
        /// Result of each license call as ApplySnapshot publishes it. ExpiresAt, TotalLicenses,
        /// FreeLicenses and ActiveUsers are aliases of ExpiresOn, MaxSeats, FreeSeats and
        /// SeatUsers.
        /// </summary>
        public sealed class LicenseSnapshot
        {
            /// <summary>
            /// Only Valid and Trial count as active; every other state, including Unknown, denies
            /// features.
            /// </summary>
            public bool IsActive =>
                Status == LicenseState.Valid ||
                Status == LicenseState.Trial;

            public string LicenseKey { get; set; } = string.Empty;

            public string UserIdentifier { get; set; } = string.Empty;

            public string UserName { get; set; } = string.Empty;

            public string MachineIdentifier { get; set; } = string.Empty;

            /// <summary>
            /// Read from Globals each time a snapshot is created.
            /// </summary>
            public string AppVersion { get; set; } = Globals.AddinVersionNumber;

            public LicenseState Status { get; set; } = LicenseState.Unknown;

            public string LicenseType { get; set; } = string.Empty;

            /// <summary>
            /// A case-insensitive "single" marks a user-based license; HasMultiSeatLicenseKey uses
            /// this to rule out multi-seat keys.
            /// </summary>
            public bool IsUserBased =>
                string.Equals(
                    LicenseType,
                    "single",
                    StringComparison.OrdinalIgnoreCase);

            public string LicenseStatus { get; set; } = string.Empty;

            public string ExpiresOn { get; set; } = string.Empty;

            public string ExpiresAt
            {
                get => ExpiresOn;
                set => ExpiresOn = value ?? string.Empty;
            }

            public int MaxSeats { get; set; } = 0;

            public int UsedSeats { get; set; } = 0;

            /// <summary>
            /// Zero or negative MaxSeats means unlimited and yields int.MaxValue; otherwise the
            /// result never drops below zero. Example: MaxSeats 5 with UsedSeats 7 gives 0, and
            /// MaxSeats 5 with UsedSeats 2 gives 3.
            /// </summary>
            public int FreeSeats =>
                MaxSeats <= 0
                    ? int.MaxValue
                    : Math.Max(0, MaxSeats - UsedSeats);

            /// <summary>
            /// Reads int.MaxValue for unlimited but writes straight to MaxSeats, so writing 0 means
            /// unlimited again.
            /// </summary>
            public int TotalLicenses
            {
                get => MaxSeats <= 0
                    ? int.MaxValue
                    : MaxSeats;

                set => MaxSeats = value;
            }

            public int FreeLicenses => FreeSeats;

            public bool IsUnlimitedActivations => MaxSeats <= 0;

            public List<string> SeatUsers { get; set; } = new List<string>();

            /// <summary>
            /// Alias of SeatUsers. Assigning null here stores an empty list, while SeatUsers itself
            /// accepts null.
            /// </summary>
            public List<string> ActiveUsers
            {
                get => SeatUsers;
                set => SeatUsers = value ?? new List<string>();
            }

            public string AccessToken { get; set; } = string.Empty;

            public string TokenExpiresAt { get; set; } = string.Empty;

            public bool TrialAvailable { get; set; } = false;

            public int TrialDays { get; set; } = 0;

            public string TrialReason { get; set; } = string.Empty;

            /// <summary>
            /// Read by IsFeatureAvailable; only entries with the value true grant a feature.
            /// </summary>
            public Dictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>();

            public string ServerCode { get; set; } = string.Empty;

            public string ServerMessage { get; set; } = string.Empty;

            public int HttpStatusCode { get; set; } = 0;
        }

        /// <summary>
        /// Unknown = 0 is the default and the state that this class's catch blocks and busy checks
        /// apply.
        /// </summary>
        public enum LicenseState
        {
            Unknown = 0,
            Valid,
            Trial,
            Inactive,
            Expired,
            NoMoreSeats,
            NotFound,
        }
    }
}
