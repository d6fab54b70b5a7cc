// Stand-in for the maker's CommonLib: it holds only what DllCryptoLib uses.
namespace CommonLib
{
    public enum RECORD_ENCRYPT_ALGORITHM
    {
        ALG_AES128 = 0x01,
        ALG_AES256 = 0x02
    }
}
