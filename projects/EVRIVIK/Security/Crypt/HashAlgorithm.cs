namespace EVRIVIK.Security.Crypt {
    using static EVRIVIK.Reflection.EnumElement;


    //MD5 and SHA1 are considered obsolete for cryptographic use;
    //the SHA2 family (SHA256, SHA384 and SHA512) is preferred.

    [UseDisplayName]
    public enum HashAlgorithm {
        MD5 = 0,
        SHA1 = 1,
        SHA256 = 2,
        /// <summary>
        /// The DisplayName attribute applies to SHA512, so it is shown as "SHA512 / SHA2".
        /// </summary>
        SHA384 = 3, [DisplayName("SHA512 / SHA2")]
        SHA512 = 4
    }
}
