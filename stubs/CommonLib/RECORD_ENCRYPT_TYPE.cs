// Stand-in for the maker's CommonLib: it holds only what DllCryptoLib uses.
namespace CommonLib
{
    public enum RECORD_ENCRYPT_TYPE
    {
        RECORD_ENC_PARTIAL = 0x10,
        RECORD_ENC_FULL = 0x20
    }
}
