/*
 * Defines the JSON shapes exchanged with the license server: request classes whose JsonProperty
 * names set the snake_case wire fields, and response classes that all derive from
 * ServerResponseBase, so LicenseApiClient can fill success, code, message and HTTP status for any
 * of them. Requests are serialized with LicenseApiClient's settings, so null properties are
 * dropped and app_version is overwritten there. When parsing, unknown fields are ignored and a
 * missing field keeps the property default: false for bools, 0 for ints, null for strings,
 * nullable ints and nested objects.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Security
{
    /// <summary>
    /// Holds user, machine and licence values with every string starting empty rather than null; it
    /// carries no JSON attributes.
    /// </summary>
    internal sealed class LicenseClientContext
    {
        public bool HasExplicitLicenseKey { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        public string UserIdentifier { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string UserCompany { get; set; } = string.Empty;
        public string MachineIdentifier { get; set; } = string.Empty;
        public string TimezoneId { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Licence call body; under the client's serializer settings a null property is left out of the
    /// JSON rather than sent as null.
    /// </summary>
    internal sealed class LicenseRequest
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// user_company is also omitted when null through its own attribute, so it stays out even under
    /// serializer settings that keep nulls.
    /// </summary>
    internal sealed class TrialRequest
    {
        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("user_email")]
        public string UserEmail { get; set; }

        [JsonProperty("user_company", NullValueHandling = NullValueHandling.Ignore)]
        public string UserCompany { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// Carries the same identity fields as LicenseRequest plus message.
    /// </summary>
    internal sealed class BugReportRequest
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    // Server responses below

    internal class ServerResponseBase
    {
        /// <summary>
        /// Base of every response; ParseResponse needs the parameterless constructor and these
        /// fields to build results such as empty_response. HttpStatusCode is filled from the HTTP
        /// reply after parsing, never from JSON.
        /// </summary>
        [JsonIgnore]
        public int HttpStatusCode { get; set; }

        /// <summary>
        /// Defaults to false, so a body without success reads as a failure.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// license and trial stay null when the body omits them.
    /// </summary>
    internal class LicenseApiResponse : ServerResponseBase
    {
        [JsonProperty("license")]
        public LicenseDto License { get; set; }

        [JsonProperty("trial")]
        public TrialDto Trial { get; set; }
    }

    /// <summary>
    /// Same fields as TokenResponse; token stays null when absent.
    /// </summary>
    internal sealed class ActivationResponse : LicenseApiResponse
    {
        [JsonProperty("token")]
        public TokenDto Token { get; set; }
    }

    internal sealed class TokenResponse : LicenseApiResponse
    {
        [JsonProperty("token")]
        public TokenDto Token { get; set; }
    }

    internal sealed class TokenDto
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Kept as the server's string, with no date parsing here.
        /// </summary>
        [JsonProperty("token_expires_at")]
        public string TokenExpiresAt { get; set; }
    }

    internal sealed class LicenseDto
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("expires_on")]
        public string ExpiresOn { get; set; }

        /// <summary>
        /// Nullable so that a missing count stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("max_seats")]
        public int? MaxSeats { get; set; }

        [JsonProperty("used_seats")]
        public int? UsedSeats { get; set; }

        [JsonProperty("seat_users")]
        public List<string> SeatUsers { get; set; }

        /// <summary>
        /// Read and written through FeatureDictionaryJsonConverter instead of the default
        /// dictionary conversion.
        /// </summary>
        [JsonProperty("features")]
        [JsonConverter(typeof(FeatureDictionaryJsonConverter))]
        public Dictionary<string, bool> Features { get; set; }
    }

    internal sealed class TrialDto
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        /// <summary>
        /// Becomes 0 when the field is missing.
        /// </summary>
        [JsonProperty("trial_days")]
        public int TrialDays { get; set; }
    }

    internal sealed class LatestReleaseResponse :ServerResponseBase
    {
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        [JsonProperty("latest_mandatory_version")]
        public string LatestMandatoryVersion { get; set; }

        /// <summary>
        /// installer and patch each carry their own version fields and flags, separate from the
        /// top-level latest_version fields.
        /// </summary>
        [JsonProperty("installer")]
        public ReleaseArtifactDto Installer { get; set; }

        [JsonProperty("patch")]
        public ReleaseArtifactDto Patch { get; set; }
    }

    internal sealed class ReleaseArtifactDto
    {
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        [JsonProperty("latest_mandatory_version")]
        public string LatestMandatoryVersion { get; set; }

        [JsonProperty("latest_available")]
        public bool LatestAvailable { get; set; }

        [JsonProperty("latest_mandatory_available")]
        public bool LatestMandatoryAvailable { get; set; }
    }

    internal sealed class DownloadRequest
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Adds artifact and release_variant to the same identity fields the other requests send.
        /// </summary>
        [JsonProperty("artifact")]
        public string Artifact { get; set; }

        [JsonProperty("release_variant")]
        public string ReleaseVariant { get; set; }
    }

    /// <summary>
    /// The three fields below are set from response headers by the download client and are never
    /// read from JSON; FilePath is set only after a file has been written.
    /// </summary>
    internal sealed class FileDownloadResponse : ServerResponseBase
    {
        [JsonIgnore]
        public string FilePath { get; set; }

        [JsonIgnore]
        public string ContentType { get; set; }

        [JsonIgnore]
        public long? ContentLength { get; set; }
    }
}
