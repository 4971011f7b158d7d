/*
 * Decides whether a file is trusted. With no expected hash, it relies on the file's Authenticode
 * status. Otherwise it compares the expected hash, ignoring case, with the file's SHA-256 written
 * as hex without separators.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.DeployAssistant.Utils
{
    static class FileTrustValidator
    {
        public static bool IsAssemblyTrusted(string filePath, string fileHash = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            if (string.IsNullOrEmpty(fileHash))
            {
                return CertificateValidation.FileValidator.GetTrustStatus(filePath) == CertificateValidation.TrustStatus.IsAuthenticodeTrust;
            }

            // If hashing fails, GetFileHash returns null and Equals(null) gives false, so an
            // unreadable file is untrusted.
            return fileHash.Equals(GetFileHash(filePath), StringComparison.InvariantCultureIgnoreCase);
        }

        private static string GetFileHash(string filePath)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    using (var fileStream = File.OpenRead(filePath))
                    {
                        // BitConverter gives text like "AB-01-..."; removing the dashes leaves 64
                        // uppercase hex characters.
                        return BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace("-", string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return null;
        }
    }
}
