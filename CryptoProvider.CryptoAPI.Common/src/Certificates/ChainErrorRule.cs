/*
 * Immutable pair of one chain status flag and the message to show for it, both fixed at
 * construction.
 */
using System.Security.Cryptography.X509Certificates;

namespace CryptoProvider.CryptoAPI.Common.Certificates
{
    internal sealed class ChainErrorRule
    {
        public X509ChainStatusFlags Flag { get; }
        public string ErrorMessage { get; }

        public ChainErrorRule(X509ChainStatusFlags flag, string errorMessage)
        {
            Flag = flag;
            ErrorMessage = errorMessage;
        }

    }
}
