using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SOLRONIX;
using Newtonsoft.Json;

namespace Security
{
    /// <summary>
    /// Hält die Zugangsdaten des Lizenzservers, den Lizenzschlüssel und das Bearer-Token
    /// geschützt unter &lt;baseDir&gt;/.lic. Unter Windows per DPAPI (ProtectedData),
    /// sonst werden die Bytes unverändert gespeichert.
    /// </summary>
    internal sealed class SecretService
    {
        private const string LIC_FOLDER = ".lic";
        private const string CREDS_FILE = "Creds.dat";
        private const string CREDS_TEMP_FOLDER = "temp";
        private const string CREDS_TEMP_FILE = "Creds.txt";
        private const string LICENSE_KEY_FILE = "License.dat";
        private const string BEARER_TOKEN_FILE = "Token.dat";

        private readonly object _fileLock = new object();
        private readonly DataProtectionScope _scope;
        private readonly string _licDirectory;
        private readonly string _credsFilePath;
        private readonly string _credsTempFilePath;
        private readonly string _licenseKeyFilePath;
        private readonly string _bearerTokenFilePath;

        internal sealed class CredsDto
        {
            [JsonProperty("Url")]
            public string Url { get; set; }

            [JsonProperty("ApiKey")]
            public string ApiKey { get; set; }

            [JsonProperty("Secret")]
            public string Secret { get; set; }
        }

        // Darf nicht werfen: läuft im statischen Initialisierer von LicenseService.
        internal SecretService(string baseDir, DataProtectionScope scope)
        {
            _scope = scope;
            _licDirectory = Path.Combine(baseDir ?? string.Empty, LIC_FOLDER);
            _credsFilePath = Path.Combine(_licDirectory, CREDS_FILE);
            _credsTempFilePath = Path.Combine(_licDirectory, CREDS_TEMP_FOLDER, CREDS_TEMP_FILE);
            _licenseKeyFilePath = Path.Combine(_licDirectory, LICENSE_KEY_FILE);
            _bearerTokenFilePath = Path.Combine(_licDirectory, BEARER_TOKEN_FILE);
        }

        /// <summary>
        /// Übernimmt die von Globals.CheckFiles abgelegte Klartextdatei .lic/temp/Creds.txt
        /// geschützt nach .lic/Creds.dat und löscht die Klartextkopie.
        /// </summary>
        internal void EnsureBootstrapped()
        {
            lock (_fileLock)
            {
                try
                {
                    if (!File.Exists(_credsTempFilePath))
                        return;

                    byte[] plain = File.ReadAllBytes(_credsTempFilePath);
                    WriteProtected(_credsFilePath, plain);
                    File.Delete(_credsTempFilePath);

                    Logger.Write("License credentials bootstrapped from temporary file.", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        internal CredsDto TryLoadCreds()
        {
            string json = ReadProtectedText(_credsFilePath);

            if (string.IsNullOrWhiteSpace(json))
            {
                Logger.Write("No license server credentials found.", LogLevel.Warning);
                return null;
            }

            try
            {
                CredsDto creds = JsonConvert.DeserializeObject<CredsDto>(json);

                if (creds == null ||
                    string.IsNullOrWhiteSpace(creds.Url) ||
                    string.IsNullOrWhiteSpace(creds.ApiKey) ||
                    string.IsNullOrWhiteSpace(creds.Secret))
                {
                    Logger.Write("License server credentials are incomplete.", LogLevel.Warning);
                    return null;
                }

                return creds;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        internal string TryLoadLicenseKey() => ReadProtectedText(_licenseKeyFilePath);

        internal void SaveLicenseKey(string licenseKey) => WriteProtectedText(_licenseKeyFilePath, licenseKey);

        internal void DeleteLicenseKeyIfExists() => DeleteIfExists(_licenseKeyFilePath);

        internal string TryLoadBearerToken() => ReadProtectedText(_bearerTokenFilePath);

        internal void SaveBearerToken(string token) => WriteProtectedText(_bearerTokenFilePath, token);

        internal void DeleteBearerTokenIfExists() => DeleteIfExists(_bearerTokenFilePath);

        private string ReadProtectedText(string filePath)
        {
            lock (_fileLock)
            {
                try
                {
                    if (!File.Exists(filePath))
                        return null;

                    byte[] plain = Unprotect(File.ReadAllBytes(filePath));
                    return Encoding.UTF8.GetString(plain);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    return null;
                }
            }
        }

        private void WriteProtectedText(string filePath, string value)
        {
            lock (_fileLock)
            {
                try
                {
                    WriteProtected(filePath, Encoding.UTF8.GetBytes(value ?? string.Empty));
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        private void WriteProtected(string filePath, byte[] plain)
        {
            Directory.CreateDirectory(_licDirectory);
            File.WriteAllBytes(filePath, Protect(plain));
        }

        private void DeleteIfExists(string filePath)
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        // DPAPI gibt es nur unter Windows: sonst bleiben die Bytes unverändert.
        private byte[] Protect(byte[] plain)
        {
            if (!OperatingSystem.IsWindows())
                return plain;

            return ProtectedData.Protect(plain, null, _scope);
        }

        private byte[] Unprotect(byte[] data)
        {
            if (!OperatingSystem.IsWindows())
                return data;

            return ProtectedData.Unprotect(data, null, _scope);
        }
    }
}
