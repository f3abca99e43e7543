using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CryptoProvider.CryptoAPI.Common;
using Xunit;

namespace PdfGraphicLayers.Tests.Crypto
{
    public class AlgorithmsFinderTests
    {
        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable
        // does not change on Linux.
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironment(string name, string value, int overwrite);

        [Theory]
        // Types 1 and 80 share SHA-256; 0x9999 has no OID; type 24 has no provider to acquire.
        [InlineData("1 0x8004 0x800c 0x2400\n80 0x8021 0x9999 0x800c 0x661e\n24 -\n",
            "1.3.14.3.2.26 2.16.840.1.101.3.4.2.1 1.2.840.113549.1.1.1 1.2.643.7.1.1.2.2 1.2.643.2.2.21")]
        [InlineData(null, "")]
        public void EachProviderOidIsFoundOnce(string providers, string expected)
        {
            string path = Path.Combine(Path.GetTempPath(), "cryptoapi-providers-" + System.Guid.NewGuid() + ".txt");
            if (providers != null)
            {
                File.WriteAllText(path, providers);
            }
            SetNativeEnvironment("CRYPTOAPI_PROVIDERS", path, 1);

            var oids = AlgorithmsFinder.FindAllSupportedAlgorithms();
            File.Delete(path);

            Assert.Equal(new HashSet<string>(expected.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)), oids);
        }
    }
}
