/*
 * Result codes returned by CryptoLib's encrypt and decrypt calls; SUCCESS is zero.
 */
namespace DllCryptoLib
{
    public enum CRYPTO_RESULT
    {
        SUCCESS = 0,
        ERR,
        ERR_MEDIA,
        ERR_HEADER_PROT,
        ERR_DATA_PROT,
        ERR_COMPLETE_PARTIAL,
        ERR_CHECKSUM,
        NOT_CRYPTO,
    };
}
