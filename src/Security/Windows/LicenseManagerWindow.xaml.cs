/*
 * Shows the current license state and lets the user activate a key, request a trial or release a
 * license, with each action sent to LicenseService asynchronously. The window is built around a
 * snapshot task the caller has already started, and it awaits that task once it has loaded. Every
 * action goes through RunAsync, which locks the panel, awaits a LicenseSnapshot, passes it to the
 * shared LicenseManagerViewModel through ApplySnapshot and then shows a status or error text. The
 * view model copies the snapshot into properties and raises change notifications for each property
 * and for the computed properties that depend on it, so the bindings refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using SOLRONIX;

namespace Security.Windows
{
    internal partial class LicenseManagerWindow : Window
    {
        /// <summary>
        /// One instance serves as the DataContext and receives every snapshot, so values carry over
        /// between calls, such as the earlier license key that GetEffectiveLicenseKey falls back
        /// to.
        /// </summary>
        private readonly LicenseManagerViewModel _viewModel = new LicenseManagerViewModel();

        /// <summary>
        /// The task may already be finished by the time Loaded fires; in either case the panel
        /// stays disabled until RunAsync has applied its result.
        /// </summary>
        internal LicenseManagerWindow(System.Threading.Tasks.Task<LicenseService.LicenseSnapshot> licenseUpdateTask)
        {
            InitializeComponent();
            // This runs in the constructor, before the window is shown, so the owner handle is in
            // place when the window first appears.
            SetRevitAsOwner();
            DataContext = _viewModel;

            // Der Snapshot wird bereits im Hintergrund geladen; das Fenster wartet nur darauf
            Loaded += async (s, e) => await RunAsync(() => licenseUpdateTask);
        }

        /// <summary>
        /// A zero handle leaves the window without an owner, and any exception is only logged, so
        /// the window still opens.
        /// </summary>
        private void SetRevitAsOwner()
        {
            try
            {
                if (Globals.MainWindowHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = Globals.MainWindowHandle;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// An empty or whitespace key shows a hint and never reaches the service.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            string licenseKey = LicenseKeyBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                MessageText.Text = "Bitte einen Lizenzschlüssel eingeben.";
                return;
            }

            await RunAsync(() => LicenseService.ActivateAsync(licenseKey));
        }

        /// <summary>
        /// Only the e-mail is required; the key and company are passed trimmed but may be empty or
        /// null.
        /// </summary>
        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            string licenseKey = LicenseKeyBox.Text?.Trim();
            string email = TrialEmailBox.Text?.Trim();
            string company = TrialCompanyBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(email))
            {
                MessageText.Text = "Bitte eine E-Mail-Adresse eingeben.";
                return;
            }

            await RunAsync(() => LicenseService.RequestTrialAsync(licenseKey, email, company));
        }

        /// <summary>
        /// This takes no input and always calls the service; whether the button is enabled depends
        /// on the bindings.
        /// </summary>
        private async void Release_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(() => LicenseService.ReleaseAsync());
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Jeder Aufruf endet in ApplySnapshot; ein Fehler des Tasks wird angezeigt
        private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task<LicenseService.LicenseSnapshot>> action)
        {
            // Disabling the panel blocks overlapping requests from repeated clicks; the finally
            // block re-enables it even after a failure.
            ContentPanel.IsEnabled = false;
            MessageText.Text = "Bitte warten...";

            try
            {
                // The delegate is invoked inside the try, so an exception it throws synchronously
                // is caught and shown just like a faulted task.
                LicenseService.LicenseSnapshot snapshot = await action();
                // ApplySnapshot logs and ignores a null snapshot but rethrows its own failures,
                // and those end up in the catch below.
                _viewModel.ApplySnapshot(snapshot);
                MessageText.Text = GetSnapshotMessage(snapshot);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                MessageText.Text = ex.Message;
            }
            finally
            {
                ContentPanel.IsEnabled = true;
            }
        }

        /// <summary>
        /// A null or active snapshot yields no text. Otherwise the server message is shown, with
        /// the code in parentheses when there is one, for example message "Expired" and code "E12"
        /// give "Expired (E12)".
        /// </summary>
        private static string GetSnapshotMessage(LicenseService.LicenseSnapshot snapshot)
        {
            if (snapshot == null || snapshot.IsActive)
                return string.Empty;

            if (string.IsNullOrWhiteSpace(snapshot.ServerCode))
                return snapshot.ServerMessage ?? string.Empty;

            return snapshot.ServerMessage + " (" + snapshot.ServerCode + ")";
        }
    }

    /// <summary>
    /// Bindable state for the window. All setters are private and are written only from a snapshot,
    /// and each setter returns early on an unchanged value so no redundant notifications go out.
    /// </summary>
    internal sealed class LicenseManagerViewModel : INotifyPropertyChanged
    {
        private bool _isUserBased;
        private string _licenseKey;
        private LicenseService.LicenseState _status;
        private string _expiresOn;
        private int _freeSeats;
        private int _maxSeats;
        private string _licenseType;
        private bool _trialAvailable;
        private string _trialReason;
        private int _trialDays;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// IsReleaseAllowed and ShowSeatInfo are computed from this flag, so they are notified here
        /// as well.
        /// </summary>
        public bool IsUserBased
        {
            get => _isUserBased;
            private set
            {
                if (_isUserBased == value) return;
                _isUserBased = value;
                OnPropertyChanged(nameof(IsUserBased));
                OnPropertyChanged(nameof(IsReleaseAllowed));
                OnPropertyChanged(nameof(ShowSeatInfo));
            }
        }

        /// <summary>
        /// These computed properties have no backing fields and depend on the setters of their
        /// inputs to raise their change notifications.
        /// </summary>
        public bool IsActive => Status == LicenseService.LicenseState.Valid || Status == LicenseService.LicenseState.Trial;
        /// <summary>
        /// A trial is offered only when the server reports one as available and the state is
        /// NotFound or Expired; Valid, Trial and NoMoreSeats all exclude it.
        /// </summary>
        public bool CanStartTrial => !IsActive && TrialAvailable && (Status == LicenseService.LicenseState.NotFound || Status == LicenseService.LicenseState.Expired);
        public bool IsReleaseAllowed => IsActive && !IsUserBased;
        public bool ShowSeatInfo => !IsUserBased && HasSeatInfo();

        public string LicenseKey
        {
            get => _licenseKey;
            private set
            {
                if (_licenseKey == value) return;
                _licenseKey = value;
                OnPropertyChanged(nameof(LicenseKey));
            }
        }

        public LicenseService.LicenseState Status
        {
            get => _status;
            private set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(CanStartTrial));
                OnPropertyChanged(nameof(IsReleaseAllowed));
                OnPropertyChanged(nameof(ExpiresOnDisplay));
                OnPropertyChanged(nameof(ShowSeatInfo));
            }
        }

        public string ExpiresOn
        {
            get => _expiresOn;
            private set
            {
                if (_expiresOn == value) return;
                _expiresOn = value;
                OnPropertyChanged(nameof(ExpiresOn));
                OnPropertyChanged(nameof(ExpiresOnDisplay));
            }
        }

        /// <summary>
        /// A blank expiry means unlimited, shown as "∞", while active, and shows nothing while
        /// inactive; a value that can't be parsed is shown unchanged.
        /// </summary>
        public string ExpiresOnDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ExpiresOn))
                    return IsActive ? "∞" : string.Empty;

                return TryFormatDateForCurrentCulture(ExpiresOn, out var formattedDate)
                    ? formattedDate
                    : ExpiresOn;
            }
        }

        /// <summary>
        /// Any one of four hints is enough to show seat data. SeatUsers changes don't notify
        /// ShowSeatInfo, so ApplySnapshot raises it explicitly.
        /// </summary>
        private bool HasSeatInfo()
        {
            if (!string.IsNullOrWhiteSpace(LicenseType)) return true;
            if (MaxSeats > 0) return true;
            if (SeatUsers.Count > 0) return true;
            if (Status == LicenseService.LicenseState.NoMoreSeats) return true;
            return false;
        }

        /// <summary>
        /// Parsing order matters: the invariant culture goes first, so an ambiguous slash date is
        /// read month-first before the current culture is tried. The last attempt reads the value
        /// as UTC and converts it to local time, and every successful path uses the culture's short
        /// date pattern.
        /// </summary>
        private static bool TryFormatDateForCurrentCulture(string value, out string formattedDate)
        {
            formattedDate = string.Empty;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var localDateTime))
            {
                formattedDate = localDateTime.ToString("d", CultureInfo.CurrentCulture);
                return true;
            }

            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out localDateTime))
            {
                formattedDate = localDateTime.ToString("d", CultureInfo.CurrentCulture);
                return true;
            }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offsetDateTime))
            {
                formattedDate = offsetDateTime.LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
                return true;
            }

            return false;
        }

        public int FreeSeats
        {
            get => _freeSeats;
            private set
            {
                if (_freeSeats == value) return;
                _freeSeats = value;
                OnPropertyChanged(nameof(FreeSeats));
                OnPropertyChanged(nameof(FreeSeatsDisplay));
            }
        }

        public int MaxSeats
        {
            get => _maxSeats;
            private set
            {
                if (_maxSeats == value) return;
                _maxSeats = value;
                OnPropertyChanged(nameof(MaxSeats));
                OnPropertyChanged(nameof(FreeSeatsDisplay));
                OnPropertyChanged(nameof(ShowSeatInfo));
            }
        }

        public string LicenseType
        {
            get => _licenseType;
            private set
            {
                if (_licenseType == value) return;
                _licenseType = value;
                OnPropertyChanged(nameof(LicenseType));
                OnPropertyChanged(nameof(ShowSeatInfo));
            }
        }

        public bool TrialAvailable
        {
            get => _trialAvailable;
            private set
            {
                if (_trialAvailable == value) return;
                _trialAvailable = value;
                OnPropertyChanged(nameof(TrialAvailable));
                OnPropertyChanged(nameof(CanStartTrial));
            }
        }

        public string TrialReason
        {
            get => _trialReason;
            private set
            {
                if (_trialReason == value) return;
                _trialReason = value;
                OnPropertyChanged(nameof(TrialReason));
            }
        }

        public int TrialDays
        {
            get => _trialDays;
            private set
            {
                if (_trialDays == value) return;
                _trialDays = value;
                OnPropertyChanged(nameof(TrialDays));
            }
        }

        /// <summary>
        /// Zero or negative MaxSeats means no seat limit; for example 3 free seats of 10 shows
        /// "3/10".
        /// </summary>
        public string FreeSeatsDisplay => MaxSeats > 0 ? $"{FreeSeats}/{MaxSeats}" : "∞";
        public ObservableCollection<string> SeatUsers { get; } = new ObservableCollection<string>();

        public LicenseManagerViewModel()
        {
        }

        /// <summary>
        /// Applies the snapshot at once, so a null snapshot leaves every property at its default.
        /// </summary>
        public LicenseManagerViewModel(LicenseService.LicenseSnapshot snapshot)
        {
            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Copies one snapshot into the bound properties; a failure partway through leaves the
        /// properties already set in place.
        /// </summary>
        public void ApplySnapshot(LicenseService.LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                Logger.Write(
                    message: "ApplySnapshot called with null snapshot.",
                    level: LogLevel.Warning);
                return;
            }

            try
            {
                Logger.Write(
                    message: "Applying license snapshot to view model.",
                    level: LogLevel.Debug);

                // LicenseKey has to be set first, because the fallback chain reads the previous
                // key and IsSingleUserLicense compares against the new one.
                LicenseKey = GetEffectiveLicenseKey(snapshot);
                IsUserBased = IsSingleUserLicense(snapshot, LicenseKey);
                Status = snapshot.Status;
                ExpiresOn = snapshot.ExpiresOn;
                FreeSeats = snapshot.FreeSeats;
                MaxSeats = snapshot.MaxSeats;
                LicenseType = snapshot.LicenseType;
                TrialAvailable = snapshot.TrialAvailable;
                TrialReason = snapshot.TrialReason;
                TrialDays = snapshot.TrialDays;

                // The list is rebuilt instead of merged, and blank entries are dropped.
                SeatUsers.Clear();
                if (snapshot.SeatUsers != null)
                {
                    foreach (var user in snapshot.SeatUsers.Where(user => !string.IsNullOrWhiteSpace(user)))
                        SeatUsers.Add(user);
                }

                // Raised unconditionally because the SeatUsers count feeds HasSeatInfo without any
                // setter noticing the change.
                OnPropertyChanged(nameof(ShowSeatInfo));

                Logger.Write(
                    message: $"View model updated. Status={Status}, Type={LicenseType}, ExpiresOn={ExpiresOnDisplay}, Seats={FreeSeatsDisplay}.",
                    level: LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Write(
                    exception: ex,
                    level: LogLevel.Error);
                // Rethrown after logging so that RunAsync shows the message to the user.
                throw;
            }
        }
        /// <summary>
        /// When GetEffectiveLicenseKey has fallen back to the login user id, the key matches it
        /// case-insensitively and the license counts as user-based, which also hides Release.
        /// </summary>
        private bool IsSingleUserLicense(LicenseService.LicenseSnapshot snapshot, string licenseKey)
        {
            if (snapshot.IsUserBased)
                return true;

            return !string.IsNullOrWhiteSpace(licenseKey) &&
                   string.Equals(licenseKey, Globals.RevitLoginUserId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fallback order: the snapshot's key, then the key already held, then the login user id,
        /// and finally an empty string, so the result is never null.
        /// </summary>
        private string GetEffectiveLicenseKey(LicenseService.LicenseSnapshot snapshot)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.LicenseKey))
                return snapshot.LicenseKey;

            if (!string.IsNullOrWhiteSpace(LicenseKey))
                return LicenseKey;

            return Globals.RevitLoginUserId ?? string.Empty;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
