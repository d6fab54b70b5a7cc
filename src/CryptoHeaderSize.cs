/*
 * Byte lengths of the regions CryptoLib enciphers after a header or marker.
 */
namespace DllCryptoLib
{
    public enum CryptoHeaderSize
    {
        H264_SLICE = 16,
        MJPEG = 640
    }
}
