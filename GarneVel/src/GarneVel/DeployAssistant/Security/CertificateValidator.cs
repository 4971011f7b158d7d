using CertificateValidation;

namespace GarneVel.DeployAssistant.Security
{
    public static class CertificateValidator
    {
        /// <summary>
        /// True when the file carries a valid Authenticode signature that this machine trusts.
        /// </summary>
        public static bool IsSignatureValid(string path) =>
            !string.IsNullOrEmpty(path) && FileValidator.GetTrustStatus(path) == TrustStatus.IsAuthenticodeTrust;
    }
}
