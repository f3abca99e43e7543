/*
 * Picks the validator from the CAdES level: CadesT and every level ordered after it in the enum
 * get timestamp checks, and lower levels get the default validator.
 */
namespace CryptoProvider.CryptoAPI.Common.SignatureValidators
{
    public static class SignatureValidatorFactory
    {
        public static SignatureValidator GetValidator(CadesLevel cadesLevel, byte[] signatureData, byte[] documentData)
        {
            if(cadesLevel >= CadesLevel.CadesT)
            {
                return new TimeStampSignatureValidator(signatureData, documentData);
            }               

            return new DefaultSignatureValidator(signatureData, documentData);
        }
    }
}
