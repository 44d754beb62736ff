namespace Security
{
    /// <summary>
    /// Überträgt den LicenseClientContext in die Request-DTOs für den Lizenzserver.
    /// </summary>
    internal static class LicenseRequestFactory
    {
        internal static LicenseRequest CreateLicenseRequest(LicenseClientContext context)
        {
            return new LicenseRequest
            {
                LicenseKey = context.LicenseKey,
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion
            };
        }

        internal static LicenseRequest CreateLatestReleaseRequest(LicenseClientContext context)
        {
            return CreateLicenseRequest(context);
        }

        internal static DownloadRequest CreateDownloadRequest(
            LicenseClientContext context,
            string artifact,
            string releaseVariant)
        {
            return new DownloadRequest
            {
                LicenseKey = context.LicenseKey,
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion,
                Artifact = artifact,
                ReleaseVariant = releaseVariant
            };
        }

        internal static TrialRequest CreateTrialRequest(LicenseClientContext context)
        {
            return new TrialRequest
            {
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                UserEmail = context.UserEmail,
                // Leere Firma wird nicht gesendet (NullValueHandling.Ignore am DTO)
                UserCompany = string.IsNullOrWhiteSpace(context.UserCompany) ? null : context.UserCompany,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion
            };
        }

        internal static BugReportRequest CreateBugReportRequest(
            LicenseClientContext context,
            string message)
        {
            return new BugReportRequest
            {
                LicenseKey = context.LicenseKey,
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion,
                Message = message
            };
        }
    }
}
