using System.Linq;
using System.Security.Cryptography.X509Certificates;

using CryptoProvider.CryptoAPI.Common.Properties;

namespace CryptoProvider.CryptoAPI.Common.Certificates
{
    /// <summary>
    /// This class is responsible for resolving X509 certificate chain errors.
    /// </summary>
    internal static class ChainStatusMessageResolver
    {
        /// <summary>
        /// Error rules.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyCollection<ChainErrorRule> Rules =
            new System.Collections.Generic.List<ChainErrorRule>()
            {
                new ChainErrorRule(X509ChainStatusFlags.PartialChain, Resources.PartialChainCertificateMessage),
                new ChainErrorRule(X509ChainStatusFlags.UntrustedRoot, Resources.UntrustedRootCertificateMessage),
                new ChainErrorRule(X509ChainStatusFlags.NotTimeValid, Resources.NotTimeValidCertificateMessage),
            };

        /// <summary>
        /// Convert X509ChainStatus to the first human read error message or an empty string.
        /// </summary>
        /// <param name="status">X509 chain status</param>
        /// <param name="message">First error message or empty string</param>
        /// <returns>True if the certificate contains error, false if not</returns>
        public static bool TryGetFirstMessage(X509ChainStatus status, out string message)
        {
            // Rules are checked in list order, so when several flags are set the partial chain
            // message wins over untrusted root, and untrusted root over expiry.
            ChainErrorRule rule = Rules.FirstOrDefault(r => status.Status.HasFlag(r.Flag));
            if (rule != null)
            {
                // Only the first matching rule is reported; other flags on the same status are
                // ignored.
                message = rule.ErrorMessage;
                return true;
            }

            // Flags not listed in the rules, including no error, give an empty message rather than
            // null and a false result.
            message = string.Empty;
            return false;
        }
    }
}
