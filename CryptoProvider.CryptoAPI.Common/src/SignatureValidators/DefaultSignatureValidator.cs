/*
 * Validator for signatures below CAdES-T, where no timestamp is available.
 */
using System.Security.Cryptography.Pkcs;
using CryptoProvider.CryptoAPI.Common.Certificates;

namespace CryptoProvider.CryptoAPI.Common.SignatureValidators
{
    public class DefaultSignatureValidator : SignatureValidator
    {
        public DefaultSignatureValidator(byte[] signatureData, byte[] documentData) : base(signatureData, documentData)
        {
            
        }

        public override void ValidateSignature()
        {
            // Passing true verifies the signature value only; ValidateCertificate checks the
            // signer certificate separately.
            Cms.CheckSignature(true);
        }

        public override bool ValidateCertificate(out string message)
        {            
            // ignoreTimeValid is false, so the signer certificate must be valid now.
            return CheckCertificate(Signer.Certificate, false, out message);
        }        
    }
}
