using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using CryptoProvider.CryptoAPI.Common;
using CryptoProvider.CryptoAPI.Common.SignatureValidators;

namespace CryptoExample
{
    /// <summary>
    /// The library's example: checks a detached signature of a document, or lists the algorithms
    /// of the machine's CryptoAPI providers.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "verify")
            {
                return Verify(File.ReadAllBytes(args[1]), File.ReadAllBytes(args[2]));
            }

            if (args.Length == 1 && args[0] == "algorithms")
            {
                foreach (string oid in AlgorithmsFinder.FindAllSupportedAlgorithms().OrderBy(o => o, StringComparer.Ordinal))
                {
                    Console.WriteLine(oid);
                }
                return 0;
            }

            Console.Error.WriteLine("usage: CryptoExample verify <document> <signature.sig> | algorithms");
            return 2;
        }

        private static int Verify(byte[] document, byte[] signature)
        {
            // The level and the self-signed flag are needed before the factory can pick a
            // validator, so the signer is read here first.
            SignedCms cms = new SignedCms(new ContentInfo(document), true);
            cms.Decode(signature);
            SignerInfo signer = cms.SignerInfos[0];

            bool selfSigned = SigningUtils.IsCertificateSelfSigned(signer.Certificate.RawData);
            CadesLevel level = Asn1Helper.GetCadesType(signature, selfSigned);
            Console.WriteLine($"level: {level}");
            Console.WriteLine($"date: {SigningUtils.GetSignDate(signer, level)}");
            Console.WriteLine($"role: {Asn1Helper.GetSignerRole(signer)}");
            Console.WriteLine($"signer: {SigningUtils.GetCNPart(signer.Certificate.Subject)}");
            Console.WriteLine($"self-signed: {selfSigned}");

            SignatureValidator validator = SignatureValidatorFactory.GetValidator(level, signature, document);
            bool signatureValid;
            try
            {
                validator.ValidateSignature();
                signatureValid = true;
                Console.WriteLine("signature: valid");
            }
            catch (Exception e)
            {
                signatureValid = false;
                Console.WriteLine($"signature: invalid ({e.Message})");
            }

            bool certificateValid = validator.ValidateCertificate(out string message);
            Console.WriteLine(certificateValid ? "certificate: valid" : $"certificate: invalid ({message})");
            return signatureValid && certificateValid ? 0 : 1;
        }
    }
}
