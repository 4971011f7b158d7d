// Stand-in for the Windows Authenticode check: Mono.Security verifies the file's signature, its
// hash and that its chain ends in this machine's trust store.
using System;
using Mono.Security.Authenticode;

namespace CertificateValidation
{
    public enum TrustStatus
    {
        NotTrusted,
        IsAuthenticodeTrust
    }

    public static class FileValidator
    {
        public static TrustStatus GetTrustStatus(string path)
        {
            try
            {
                var signature = new AuthenticodeDeformatter(path);
                return signature.IsTrusted() ? TrustStatus.IsAuthenticodeTrust : TrustStatus.NotTrusted;
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }
    }
}
