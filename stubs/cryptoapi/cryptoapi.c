/* Stand-in for the Windows CryptoAPI functions of advapi32.dll and Crypt32.dll that AlgorithmsFinder imports.
 *
 * The providers come from the text file named by the environment variable CRYPTOAPI_PROVIDERS (no
 * variable or no file: no providers). One provider type a line, numbers decimal or 0x-hex, '#' starts
 * a comment:
 *     <provider type> <ALG_ID> <ALG_ID> ...   the type's default provider and the algorithms it enumerates
 *     <provider type> -                       a registered type with no provider: acquiring it fails
 * The file is read again on each enumeration and acquisition. CryptFindOIDInfo knows only the ALG_IDs of
 * its own table below, as crypt32 knows only its own.
 *
 * Built once as advapi32.dll.so and once as Crypt32.dll.so, the names the .NET loader probes on Linux.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef int BOOL;
typedef unsigned int DWORD;
typedef unsigned int ALG_ID;
typedef size_t HCRYPTPROV;

#define PP_ENUMALGS 1
#define CRYPT_FIRST 1
#define CRYPT_OID_INFO_ALGID_KEY 3
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_TYPE 0x80090008u
#define NTE_PROV_TYPE_NOT_DEF 0x80090017u
#define MAX_TYPES 64
#define MAX_ALGS 64

typedef struct
{
    DWORD cbData;
    unsigned char *pbData;
} CRYPT_DATA_BLOB;

typedef struct
{
    DWORD cbSize;
    const char *pszOID;
    const char16_t *pwszName;
    DWORD dwGroupId;
    DWORD dwValue; /* the ALG_ID */
    CRYPT_DATA_BLOB ExtraInfo;
} CRYPT_OID_INFO;

typedef struct
{
    ALG_ID aiAlgid;
    DWORD dwBitLen;
    DWORD dwNameLen;
    char szName[20];
} PROV_ENUMALGS;

typedef struct
{
    DWORD type;
    int hasProvider;
    int count;
    ALG_ID algs[MAX_ALGS];
} ProvType;

typedef struct
{
    ProvType type;
    int next;
} Context;

/* Group ids: 1 hash, 2 encryption, 3 public key, 4 signature. */
#define OID(alg, group, oid, name) { sizeof(CRYPT_OID_INFO), oid, name, group, alg, { 0, NULL } }
static const CRYPT_OID_INFO oidTable[] =
{
    OID(0x8001, 1, "1.2.840.113549.2.2", u"md2"),
    OID(0x8002, 1, "1.2.840.113549.2.4", u"md4"),
    OID(0x8003, 1, "1.2.840.113549.2.5", u"md5"),
    OID(0x8004, 1, "1.3.14.3.2.26", u"sha1"),
    OID(0x800c, 1, "2.16.840.1.101.3.4.2.1", u"sha256"),
    OID(0x800d, 1, "2.16.840.1.101.3.4.2.2", u"sha384"),
    OID(0x800e, 1, "2.16.840.1.101.3.4.2.3", u"sha512"),
    OID(0x801e, 1, "1.2.643.2.2.9", u"GOST R 34.11-94"),
    OID(0x8021, 1, "1.2.643.7.1.1.2.2", u"GOST R 34.11-2012 256"),
    OID(0x8022, 1, "1.2.643.7.1.1.2.3", u"GOST R 34.11-2012 512"),
    OID(0x6601, 2, "1.3.14.3.2.7", u"des"),
    OID(0x6602, 2, "1.2.840.113549.3.2", u"rc2"),
    OID(0x6603, 2, "1.2.840.113549.3.7", u"3des"),
    OID(0x6801, 2, "1.2.840.113549.3.4", u"rc4"),
    OID(0x660e, 2, "2.16.840.1.101.3.4.1.2", u"aes128"),
    OID(0x660f, 2, "2.16.840.1.101.3.4.1.22", u"aes192"),
    OID(0x6610, 2, "2.16.840.1.101.3.4.1.42", u"aes256"),
    OID(0x661e, 2, "1.2.643.2.2.21", u"GOST 28147-89"),
    OID(0xa400, 3, "1.2.840.113549.1.1.1", u"RSA"),
    OID(0xaa01, 3, "1.2.840.10046.2.1", u"DH"),
    OID(0x2400, 4, "1.2.840.113549.1.1.1", u"RSA"),
    OID(0x2200, 4, "1.2.840.10040.4.1", u"DSA"),
    OID(0x2e23, 4, "1.2.643.2.2.19", u"GOST R 34.10-2001"),
    OID(0x2e49, 4, "1.2.643.7.1.1.1.1", u"GOST R 34.10-2012 256"),
    OID(0x2e3d, 4, "1.2.643.7.1.1.1.2", u"GOST R 34.10-2012 512"),
};

static const CRYPT_OID_INFO *findAlg(ALG_ID alg, DWORD group)
{
    for (size_t i = 0; i < sizeof oidTable / sizeof oidTable[0]; i++)
    {
        if (oidTable[i].dwValue == alg && (group == 0 || oidTable[i].dwGroupId == group))
        {
            return &oidTable[i];
        }
    }
    return NULL;
}

static int loadTypes(ProvType *types)
{
    const char *path = getenv("CRYPTOAPI_PROVIDERS");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
    {
        return 0;
    }

    int n = 0;
    char line[1024];
    while (n < MAX_TYPES && fgets(line, sizeof line, file))
    {
        line[strcspn(line, "#\r\n")] = 0;
        char *token = strtok(line, " \t,");
        if (!token)
        {
            continue;
        }

        ProvType *t = &types[n++];
        t->type = (DWORD)strtoul(token, NULL, 0);
        t->hasProvider = 1;
        t->count = 0;
        while ((token = strtok(NULL, " \t,")) && t->count < MAX_ALGS)
        {
            if (strcmp(token, "-") == 0)
            {
                t->hasProvider = 0;
            }
            else
            {
                t->algs[t->count++] = (ALG_ID)strtoul(token, NULL, 0);
            }
        }
    }
    fclose(file);
    return n;
}

static BOOL fail(unsigned int error)
{
    errno = (int)error;
    return 0;
}

BOOL CryptEnumProviderTypes(DWORD dwIndex, void *pdwReserved, DWORD dwFlags, DWORD *pdwProvType, char *pszTypeName, DWORD *pcbTypeName)
{
    ProvType types[MAX_TYPES];
    if ((int)dwIndex >= loadTypes(types))
    {
        return fail(ERROR_NO_MORE_ITEMS);
    }

    char name[32];
    snprintf(name, sizeof name, "Type %03u", types[dwIndex].type);
    DWORD size = (DWORD)strlen(name) + 1;
    *pdwProvType = types[dwIndex].type;
    if (pszTypeName && *pcbTypeName < size)
    {
        *pcbTypeName = size;
        return fail(ERROR_MORE_DATA);
    }
    if (pszTypeName)
    {
        memcpy(pszTypeName, name, size);
    }
    *pcbTypeName = size;
    return 1;
}

BOOL CryptEnumProviderTypesA(DWORD dwIndex, void *pdwReserved, DWORD dwFlags, DWORD *pdwProvType, char *pszTypeName, DWORD *pcbTypeName)
{
    return CryptEnumProviderTypes(dwIndex, pdwReserved, dwFlags, pdwProvType, pszTypeName, pcbTypeName);
}

/* Only the type's default provider is served; there are no key containers to open. */
BOOL CryptAcquireContext(HCRYPTPROV *phProv, const char *pszContainer, const char *pszProvider, DWORD dwProvType, DWORD dwFlags)
{
    ProvType types[MAX_TYPES];
    int n = loadTypes(types);
    *phProv = 0;
    for (int i = 0; i < n; i++)
    {
        if (types[i].type == dwProvType && types[i].hasProvider)
        {
            Context *context = calloc(1, sizeof(Context));
            context->type = types[i];
            *phProv = (HCRYPTPROV)context;
            return 1;
        }
    }
    return fail(NTE_PROV_TYPE_NOT_DEF);
}

BOOL CryptAcquireContextA(HCRYPTPROV *phProv, const char *pszContainer, const char *pszProvider, DWORD dwProvType, DWORD dwFlags)
{
    return CryptAcquireContext(phProv, pszContainer, pszProvider, dwProvType, dwFlags);
}

BOOL CryptGetProvParam(HCRYPTPROV hProv, DWORD dwParam, unsigned char *pbData, DWORD *pdwDataLen, DWORD dwFlags)
{
    Context *context = (Context *)hProv;
    if (dwParam != PP_ENUMALGS)
    {
        return fail(NTE_BAD_TYPE);
    }
    if (dwFlags & CRYPT_FIRST)
    {
        context->next = 0;
    }
    if (context->next >= context->type.count)
    {
        return fail(ERROR_NO_MORE_ITEMS);
    }
    if (pbData && *pdwDataLen < sizeof(PROV_ENUMALGS))
    {
        *pdwDataLen = sizeof(PROV_ENUMALGS);
        return fail(ERROR_MORE_DATA);
    }
    *pdwDataLen = sizeof(PROV_ENUMALGS);
    if (!pbData)
    {
        return 1;
    }

    PROV_ENUMALGS entry = { context->type.algs[context->next++], 0, 0, "" };
    const CRYPT_OID_INFO *info = findAlg(entry.aiAlgid, 0);
    for (const char16_t *c = info ? info->pwszName : u""; *c && entry.dwNameLen < sizeof entry.szName - 1; c++)
    {
        entry.szName[entry.dwNameLen++] = (char)*c;
    }
    entry.dwNameLen++;
    memcpy(pbData, &entry, sizeof entry);
    return 1;
}

BOOL CryptReleaseContext(HCRYPTPROV hProv, DWORD dwFlags)
{
    free((Context *)hProv);
    return 1;
}

const CRYPT_OID_INFO *CryptFindOIDInfo(DWORD dwKeyType, const void *pvKey, DWORD dwGroupId)
{
    return dwKeyType == CRYPT_OID_INFO_ALGID_KEY ? findAlg(*(const ALG_ID *)pvKey, dwGroupId) : NULL;
}
