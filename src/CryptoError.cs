/*
 * Error codes for CryptoExeption; PLAYBACK_ERR, with value 0, is the only one.
 */
namespace DllCryptoLib
{
    public enum CryptoError
    {
        PLAYBACK_ERR = 0,
    }
}
