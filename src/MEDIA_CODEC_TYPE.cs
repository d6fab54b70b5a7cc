/*
 * Codec ids matched against the header's codec_type; CryptoLib handles only MJPEG (2) and H264
 * (19).
 */
namespace DllCryptoLib
{
    public enum MEDIA_CODEC_TYPE
    {
        MEDIA_CODEC_UNKNOWN = 0,
        MEDIA_CODEC_JPEG,
        MEDIA_CODEC_MJPEG,
        MEDIA_CODEC_MPEG,
        MEDIA_CODEC_MPEG_ASP,
        MEDIA_CODEC_MPEG_PENTA = 17,
        MEDIA_CODEC_MPEG_SOLO,
        MEDIA_CODEC_H264,
    };
}
