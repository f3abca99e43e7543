/*
 * Collects the OIDs of the algorithms that the installed CryptoAPI providers report.
 * FindAllSupportedAlgorithms walks provider types by index and opens a context without a key
 * container for each. It hands that handle and one shared HashSet to FindAlgorithms, which
 * enumerates the provider's algorithms and maps each one to an OID through GetOid. Enumeration
 * must start with CRYPT_FIRST and continue with 0 while the handle stays open. Duplicate OIDs from
 * several providers collapse in the set, and algorithms with no OID mapping are dropped.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CryptoProvider.CryptoAPI.Common
{
    public static class AlgorithmsFinder
    {
        /// <summary>
        /// Owns a provider context handle and releases it with CryptReleaseContext on dispose; zero
        /// and -1 count as no handle, so a failed acquire leaves nothing to release.
        /// </summary>
        private sealed class ProvHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool CryptReleaseContext(IntPtr hProv, Int32 dwFlags);
            public ProvHandle() : base(true) { }
            protected override bool ReleaseHandle()
            {
                return CryptReleaseContext(handle, 0);
            }
        }

        /// <summary>
        /// Managed mirror of the native OID info record, read from the pointer CryptFindOIDInfo
        /// returns; GetOid reads only pszOID from it.
        /// </summary>
        public struct CRYPT_OID_INFO
        {
            public int cbSize;
            public IntPtr pszOID;
            public IntPtr pwszName;
            public int dwGroupId;
            public int dwValue;
            public IntPtr pwszExtension;
        }

        private const int PP_ENUMALGS = 1;
        private const int CRYPT_FIRST = 1;
        private const int CRYPT_OID_INFO_ALGID_KEY = 3;
        private const uint CRYPT_VERIFYCONTEXT = 0xf0000000;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptEnumProviderTypes(Int32 dwIndex, Int32 pdwReserved, Int32 dwFlags, [In] ref Int32 pdwProvType, StringBuilder pszTypeName, [In] ref Int32 pcbTypeName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptAcquireContext(out ProvHandle phProv, string pszContainer, string pszProvider, Int32 dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptGetProvParam(ProvHandle hProv, Int32 dwParam, IntPtr pbData, ref Int32 pdwDataLen, Int32 dwFlags);

        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptFindOIDInfo(uint dwKeyType, IntPtr pvKey, uint dwGroupId);

        public static HashSet<string> FindAllSupportedAlgorithms()
        {
            int index = 0;
            int provType = 0;
            int typeName = 0;

            HashSet<string> oids = new HashSet<string>();

            // The loop condition probes the current index and the inner call repeats it before
            // advancing. The name buffer is null, so only the provider type is taken, and the
            // first failing probe ends the walk.
            while (CryptEnumProviderTypes(index, 0, 0, ref provType, null, ref typeName))
            {
                if (CryptEnumProviderTypes(index++, 0, 0, ref provType, null, ref typeName))
                {
                    ProvHandle hProv = null;
                    try
                    {
                        // CRYPT_VERIFYCONTEXT opens the provider without a key container; a type
                        // that cannot be opened, or one that throws, is skipped and the next type
                        // is tried.
                        if (CryptAcquireContext(out hProv, null, null, provType, CRYPT_VERIFYCONTEXT))
                        {
                            FindAlgorithms(hProv, oids);
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        hProv?.Dispose();
                    }
                }
            }

            return oids;
        }

        private static void FindAlgorithms(ProvHandle hProv, HashSet<string> oids)
        {
            bool success = true;
            int paramTypeSize = 1024;
            int initFlags = CRYPT_FIRST;
            while (success)
            {
                var data = Marshal.AllocHGlobal(paramTypeSize);

                try
                {
                    // Each successful call yields the next algorithm record; the first call needs
                    // CRYPT_FIRST, later ones 0, and a failed call stops the loop.
                    if (CryptGetProvParam(hProv, PP_ENUMALGS, data, ref paramTypeSize, initFlags))
                    {
                        initFlags = 0;
                        string oid = GetOid(data);
                        if (!string.IsNullOrEmpty(oid))
                        {
                            oids.Add(oid);
                        }
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch (Exception) { }
                finally
                {
                    Marshal.FreeHGlobal(data);
                }
            }
        }

        private static string GetOid(IntPtr alg_id)
        {
            // The buffer filled for PP_ENUMALGS starts with the algorithm ID, so its address
            // serves as the ALG_ID key; no match yields null, which the caller skips.
            IntPtr pInfo = CryptFindOIDInfo(CRYPT_OID_INFO_ALGID_KEY, alg_id, 0);
            if (pInfo == IntPtr.Zero)
            {
                return null;
            }

            CRYPT_OID_INFO info = Marshal.PtrToStructure<CRYPT_OID_INFO>(pInfo);
            return Marshal.PtrToStringAnsi(info.pszOID);
        }



    }
}
