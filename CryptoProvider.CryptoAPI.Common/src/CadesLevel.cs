namespace CryptoProvider.CryptoAPI.Common
{
    /// <summary>
    /// Represents CadesLevel values.
    /// </summary>
    public enum CadesLevel
    {
        #region enum values

        /// <summary>
        /// Not defined CAdES signature.
        /// </summary>
        Unknown,

        /// <summary>
        /// Any CMS signature.
        /// </summary>
        NotCades,

        /// <summary>
        /// CAdES Basic electronic signature; CAdES-BES.
        /// </summary>
        CadesBes,

        /// <summary>
        /// CAdES Explicit Policy-based electronic signature; CAdES-EPES.
        /// </summary>
        CadesEpes,

        /// <summary>
        /// CAdES with Time; CAdES-T.
        /// </summary>
        CadesT,

        /// <summary>
        /// CAdES with Complete Validation Data references; CAdES-C.
        /// </summary>
        CadesC,

        /// <summary>
        /// CAdES with Extended validation Data 'Type 1'; CAdES-X Long Type 1 = CAdES-T + CertificateValuesV2 + RevocationValuesV2.
        /// </summary>
        CadesXLT1,

        /// <summary>
        /// CAdES with Extended validation Data 'Type 2'; CAdES-X Long Type 2 = CAdES-T + AttributeRevocationValues + SigAndRefsTimestampV2.
        /// </summary>
        CadesXLT2,

        /// <summary>
        /// CAdES with Archive validation Data; CAdES-A = CAdES-X Long [Type 1 or 2] + ArchiveTimestampV2.
        /// </summary>
        CadesA
        #endregion
    }
}
