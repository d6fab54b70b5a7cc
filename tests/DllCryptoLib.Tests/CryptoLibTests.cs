/*
 * Builds synthetic frames of a 4-byte codec value, two zero header bytes and H.264 NAL units or
 * raw bytes, encrypts them with CryptoLib under "passphrase" and checks header bytes, changed
 * regions, round trips and error codes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using CommonLib;
using Xunit;

namespace DllCryptoLib.Tests
{
    public class CryptoLibTests
    {
        const int H264 = (int)MEDIA_CODEC_TYPE.MEDIA_CODEC_H264;
        const int MJPEG = (int)MEDIA_CODEC_TYPE.MEDIA_CODEC_MJPEG;

        static byte[] Bytes(int count)
        {
            // Filler bytes i*7+1 from i=1, wrapping past 255: 8, 15, 22…
            return Enumerable.Range(1, count).Select(i => (byte)(i * 7 + 1)).ToArray();
        }

        static byte[] Nal(byte type, int size)
        {
            // Annex B start code, NAL header byte, then the payload, so a unit is size+5 bytes.
            return new byte[] { 0, 0, 0, 1, type }.Concat(Bytes(size)).ToArray();
        }

        static byte[] Frame(int codec, params byte[][] parts)
        {
            // The zero bytes sit at the MEDIA_VIDEO_HEADER offsets of encryptChecksum and
            // encryptInfo, frame[4] and frame[5].
            return BitConverter.GetBytes(codec).Concat(new byte[2]).Concat(parts.SelectMany(p => p)).ToArray();
        }

        static CRYPTO_RESULT Encrypt(ref byte[] frame, RECORD_ENCRYPT_TYPE type, RECORD_ENCRYPT_ALGORITHM alg)
        {
            return new CryptoLib().EncryptData(ref frame, new CryptoRequest("passphrase", type, alg));
        }

        [Fact]
        public void EncryptsKeyFrameFullWithAes256()
        {
            byte[] plain = Frame(H264, Nal(0x67, 24), Nal(0x68, 4), Nal(0x65, 64));
            byte[] frame = (byte[])plain.Clone();

            Assert.Equal(CRYPTO_RESULT.SUCCESS, Encrypt(ref frame, RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL, RECORD_ENCRYPT_ALGORITHM.ALG_AES256));

            // 0x22 is RECORD_ENC_FULL 0x20 with ALG_AES256 0x02.
            Assert.Equal(0x22, frame[5]);
            byte[] key = SHA256.HashData(Encoding.Unicode.GetBytes("passphrase"));
            // Checksum: 0xFF XORed with every byte of the SHA-256 of the UTF-16 passphrase, then
            // inverted.
            Assert.Equal((byte)~key.Aggregate((byte)0xFF, (c, b) => (byte)(c ^ b)), frame[4]);
            // SPS follows the 6-byte header; the IDR slice follows the 29-byte SPS and 9-byte PPS
            // units: 6+29+9=44.
            int sps = 6, idr = 6 + 29 + 9;
            // Start code and NAL type byte stay plain; the next 16 bytes and the frame's last 16
            // must change.
            Assert.Equal(plain[sps..(sps + 5)], frame[sps..(sps + 5)]);
            Assert.Equal(plain[idr..(idr + 5)], frame[idr..(idr + 5)]);
            Assert.NotEqual(plain[(sps + 5)..(sps + 21)], frame[(sps + 5)..(sps + 21)]);
            Assert.NotEqual(plain[(idr + 5)..(idr + 21)], frame[(idr + 5)..(idr + 21)]);
            Assert.NotEqual(plain[^16..], frame[^16..]);
        }

        [Theory]
        [InlineData(H264, RECORD_ENCRYPT_TYPE.RECORD_ENC_PARTIAL, RECORD_ENCRYPT_ALGORITHM.ALG_AES128)]
        [InlineData(MJPEG, RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL, RECORD_ENCRYPT_ALGORITHM.ALG_AES256)]
        public void DecryptsFrameBackToPlain(int codec, RECORD_ENCRYPT_TYPE type, RECORD_ENCRYPT_ALGORITHM alg)
        {
            byte[] plain = codec == H264 ? Frame(H264, Nal(0x41, 40)) : Frame(MJPEG, Bytes(700));
            byte[] frame = (byte[])plain.Clone();
            Assert.Equal(CRYPTO_RESULT.SUCCESS, Encrypt(ref frame, type, alg));
            Assert.NotEqual(plain, frame);

            // Only the key is passed; type and algorithm must come from the frame.
            Assert.Equal(CRYPTO_RESULT.SUCCESS, new CryptoLib().DecryptData(ref frame, "passphrase"));

            Assert.Equal(plain, frame);
        }

        [Fact]
        public void DecryptRefusesWrongKeyAndPlainFrame()
        {
            byte[] frame = Frame(H264, Nal(0x41, 40));
            // Zero header bytes mean NOT_CRYPTO.
            Assert.Equal(CRYPTO_RESULT.NOT_CRYPTO, new CryptoLib().DecryptData(ref frame, "passphrase"));

            Encrypt(ref frame, RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL, RECORD_ENCRYPT_ALGORITHM.ALG_AES128);
            byte[] encrypted = (byte[])frame.Clone();
            // A wrong key fails the checksum and leaves the bytes untouched.
            Assert.Equal(CRYPTO_RESULT.ERR_CHECKSUM, new CryptoLib().DecryptData(ref frame, "wrong key"));
            Assert.Equal(encrypted, frame);
        }

        [Fact]
        public void EncryptReportsFramesItCannotProtect()
        {
            var full = RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL;
            var aes = RECORD_ENCRYPT_ALGORITHM.ALG_AES128;
            // Unknown codec, 10-byte slice payload, SPS with no slice, and 24-byte slice payload
            // map in order to the four codes below.
            byte[] unknown = Frame(99, Bytes(700));
            byte[] shortSlice = Frame(H264, Nal(0x41, 10));
            byte[] noSlice = Frame(H264, Nal(0x67, 24), Bytes(40));
            byte[] shortTail = Frame(H264, Nal(0x41, 24));

            Assert.Equal(CRYPTO_RESULT.ERR_MEDIA, Encrypt(ref unknown, full, aes));
            Assert.Equal(CRYPTO_RESULT.ERR_HEADER_PROT, Encrypt(ref shortSlice, full, aes));
            Assert.Equal(CRYPTO_RESULT.ERR_COMPLETE_PARTIAL, Encrypt(ref noSlice, full, aes));
            Assert.Equal(CRYPTO_RESULT.ERR_DATA_PROT, Encrypt(ref shortTail, full, aes));
        }
    }
}
