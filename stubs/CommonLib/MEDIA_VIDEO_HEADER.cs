// Stand-in for the maker's CommonLib: it holds only what DllCryptoLib uses.
using System.Runtime.InteropServices;

namespace CommonLib.Network
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MEDIA_VIDEO_HEADER
    {
        public int codec_type;
        public byte encryptChecksum;
        public byte encryptInfo;
    }
}
