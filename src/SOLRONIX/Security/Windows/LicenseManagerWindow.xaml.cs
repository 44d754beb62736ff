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

        public bool IsActive => Status == LicenseService.LicenseState.Valid || Status == LicenseService.LicenseState.Trial;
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

        private bool HasSeatInfo()
        {
            if (!string.IsNullOrWhiteSpace(LicenseType)) return true;
            if (MaxSeats > 0) return true;
            if (SeatUsers.Count > 0) return true;
            if (Status == LicenseService.LicenseState.NoMoreSeats) return true;
            return false;
        }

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

        public string FreeSeatsDisplay => MaxSeats > 0 ? $"{FreeSeats}/{MaxSeats}" : "∞";
        public ObservableCollection<string> SeatUsers { get; } = new ObservableCollection<string>();

        public LicenseManagerViewModel()
        {
        }

        public LicenseManagerViewModel(LicenseService.LicenseSnapshot snapshot)
        {
            ApplySnapshot(snapshot);
        }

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

                SeatUsers.Clear();
                if (snapshot.SeatUsers != null)
                {
                    foreach (var user in snapshot.SeatUsers.Where(user => !string.IsNullOrWhiteSpace(user)))
                        SeatUsers.Add(user);
                }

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
                throw;
            }
        }
        private bool IsSingleUserLicense(LicenseService.LicenseSnapshot snapshot, string licenseKey)
        {
            if (snapshot.IsUserBased)
                return true;

            return !string.IsNullOrWhiteSpace(licenseKey) &&
                   string.Equals(licenseKey, Globals.RevitLoginUserId, StringComparison.OrdinalIgnoreCase);
        }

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
