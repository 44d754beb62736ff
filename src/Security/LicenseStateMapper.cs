namespace Security
{
    /// <summary>
    /// Ordnet die Antworten des Lizenzservers einem LicenseState zu und entscheidet,
    /// was mit Token und Lizenzschlüssel nach einer Ablehnung geschieht.
    /// </summary>
    internal static class LicenseStateMapper
    {
        // Codes der Ablehnungen des Lizenzservers
        private const string CODE_LICENSE_NOT_FOUND = "license_not_found";
        private const string CODE_LICENSE_EXPIRED = "license_expired";
        private const string CODE_LICENSE_INACTIVE = "license_inactive";
        private const string CODE_NO_MORE_SEATS = "no_more_seats";
        private const string CODE_TRIAL_NOT_AVAILABLE = "trial_not_available";
        private const string CODE_INVALID_TOKEN = "invalid_token";
        private const string CODE_MISSING_TOKEN = "missing_token";
        private const string CODE_TOKEN_EXPIRED = "token_expired";

        /// <summary>
        /// Erfolg: Zustand aus license.status; Ablehnung: Zustand aus dem Code.
        /// Alle anderen Codes (auch empty_response/invalid_response des Clients) ergeben Unknown.
        /// </summary>
        internal static LicenseService.LicenseState Map(LicenseApiResponse response)
        {
            if (response == null)
                return LicenseService.LicenseState.Unknown;

            if (response.Success)
                return MapLicenseStatus(response.License?.Status);

            return MapCode(response.Code);
        }

        private static LicenseService.LicenseState MapCode(string code)
        {
            switch (Normalize(code))
            {
                case CODE_LICENSE_NOT_FOUND:
                case CODE_TRIAL_NOT_AVAILABLE:
                    return LicenseService.LicenseState.NotFound;
                case CODE_LICENSE_EXPIRED:
                    return LicenseService.LicenseState.Expired;
                case CODE_LICENSE_INACTIVE:
                    return LicenseService.LicenseState.Inactive;
                case CODE_NO_MORE_SEATS:
                    return LicenseService.LicenseState.NoMoreSeats;
                default:
                    return LicenseService.LicenseState.Unknown;
            }
        }

        private static LicenseService.LicenseState MapLicenseStatus(string status)
        {
            switch (Normalize(status))
            {
                case "active":
                case "valid":
                    return LicenseService.LicenseState.Valid;
                case "trial":
                    return LicenseService.LicenseState.Trial;
                case "expired":
                    return LicenseService.LicenseState.Expired;
                case "inactive":
                    return LicenseService.LicenseState.Inactive;
                default:
                    return LicenseService.LicenseState.Unknown;
            }
        }

        // Token ist unbrauchbar: löschen und neu aktivieren
        internal static bool ShouldDeleteBearerToken(string code)
        {
            switch (Normalize(code))
            {
                case CODE_INVALID_TOKEN:
                case CODE_MISSING_TOKEN:
                case CODE_TOKEN_EXPIRED:
                    return true;
                default:
                    return false;
            }
        }

        // Die Lizenz selbst wurde abgelehnt: ein neuer Versuch ändert nichts
        internal static bool IsFinalLicenseFailure(string code)
        {
            switch (Normalize(code))
            {
                case CODE_LICENSE_NOT_FOUND:
                case CODE_LICENSE_EXPIRED:
                case CODE_LICENSE_INACTIVE:
                case CODE_NO_MORE_SEATS:
                    return true;
                default:
                    return false;
            }
        }

        // Der gespeicherte Schlüssel taugt nicht mehr: zurück auf die Revit-Login-ID
        internal static bool ShouldResetLicenseKey(string code)
        {
            switch (Normalize(code))
            {
                case CODE_LICENSE_NOT_FOUND:
                case CODE_LICENSE_EXPIRED:
                case CODE_LICENSE_INACTIVE:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool IsLicenseInactive(string code)
        {
            return Normalize(code) == CODE_LICENSE_INACTIVE;
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }
    }
}
