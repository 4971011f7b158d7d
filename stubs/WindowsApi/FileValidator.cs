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
                // IsTrusted judges the chain alone; Reason 2 tells that the file's hash no longer
                // matches the signed one.
                return signature.IsTrusted() && signature.Reason == 0 ? TrustStatus.IsAuthenticodeTrust : TrustStatus.NotTrusted;
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }
    }
}
