using System.Collections.Generic;
using System.Linq;

namespace Security
{
    /// <summary>
    /// Baut LicenseService.LicenseSnapshot aus dem Kontext und (falls vorhanden) der Serverantwort.
    /// </summary>
    internal static class LicenseSnapshotFactory
    {
        internal static LicenseService.LicenseSnapshot CreateLocalOnlySnapshot(
            LicenseClientContext context,
            LicenseService.LicenseState state,
            string message)
        {
            LicenseService.LicenseSnapshot snapshot = CreateWithIdentity(context);
            snapshot.Status = state;
            snapshot.ServerMessage = message ?? string.Empty;
            return snapshot;
        }

        internal static LicenseService.LicenseSnapshot CreateFromResponse(
            LicenseClientContext context,
            LicenseApiResponse response,
            string accessToken)
        {
            LicenseService.LicenseSnapshot snapshot = CreateWithIdentity(context);
            snapshot.Status = LicenseStateMapper.Map(response);

            if (response == null)
                return snapshot;

            snapshot.ServerCode = response.Code ?? string.Empty;
            snapshot.ServerMessage = response.Message ?? string.Empty;
            snapshot.HttpStatusCode = response.HttpStatusCode;

            LicenseDto license = response.License;
            if (license != null)
            {
                if (!string.IsNullOrWhiteSpace(license.Key))
                    snapshot.LicenseKey = license.Key;

                snapshot.LicenseType = license.Type ?? string.Empty;
                snapshot.LicenseStatus = license.Status ?? string.Empty;
                snapshot.ExpiresOn = license.ExpiresOn ?? string.Empty;
                snapshot.MaxSeats = license.MaxSeats ?? 0;
                snapshot.UsedSeats = license.UsedSeats ?? 0;
                snapshot.SeatUsers = license.SeatUsers?.ToList() ?? new List<string>();
                snapshot.Features = license.Features ?? new Dictionary<string, bool>();
            }

            TrialDto trial = response.Trial;
            if (trial != null)
            {
                snapshot.TrialAvailable = trial.Available;
                snapshot.TrialDays = trial.TrialDays;
                snapshot.TrialReason = trial.Reason ?? string.Empty;
            }

            snapshot.AccessToken = accessToken ?? string.Empty;
            snapshot.TokenExpiresAt = GetToken(response)?.TokenExpiresAt ?? string.Empty;

            return snapshot;
        }

        private static TokenDto GetToken(LicenseApiResponse response)
        {
            if (response is ActivationResponse activation)
                return activation.Token;

            if (response is TokenResponse token)
                return token.Token;

            return null;
        }

        private static LicenseService.LicenseSnapshot CreateWithIdentity(LicenseClientContext context)
        {
            return new LicenseService.LicenseSnapshot
            {
                LicenseKey = context?.LicenseKey ?? string.Empty,
                UserIdentifier = context?.UserIdentifier ?? string.Empty,
                UserName = context?.UserName ?? string.Empty,
                MachineIdentifier = context?.MachineIdentifier ?? string.Empty,
                AppVersion = context?.AppVersion ?? string.Empty
            };
        }
    }
}
