/*
 * Encrypts and decrypts video frames in place with AES in CBC mode without padding, touching only
 * regions that start after a leading MEDIA_VIDEO_HEADER and are cut to multiples of 16 bytes.
 * EncryptData and DecryptData find those regions by the same codec-specific rules, so the two
 * copies of that logic must change together. The key is an MD5 or SHA-256 hash of a string, chosen
 * by algorithm. EncryptData stores a one-byte XOR checksum of that key and an algorithm/type byte
 * in the frame header. DecryptData uses them to rebuild the key, reject a mismatched one, and
 * finally clear the header back to unencrypted.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;

using CommonLib;
using CommonLib.Network;
namespace DllCryptoLib
{
    public class CryptoLib
    {
        public CryptoLib()
        {
        }

        ~CryptoLib()
        {
        }

        /// <summary>
        /// frameData is changed in place and the array reference is never replaced. _reqObj must be
        /// a CryptoRequest, or the cast below throws InvalidCastException.
        /// </summary>
        public unsafe CRYPTO_RESULT EncryptData(ref byte[] frameData, object _reqObj)
        {
            CryptoRequest req = (CryptoRequest)_reqObj;
            MEDIA_VIDEO_HEADER videoHeader = new MEDIA_VIDEO_HEADER();

            byte[] data;
            byte[] tail;
            CRYPTO_RESULT ret = CRYPTO_RESULT.ERR;

            // start_idx only ever moves forward from the end of the header struct, so ciphertext
            // never overwrites the header written back below.
            int start_idx = Marshal.SizeOf(typeof(MEDIA_VIDEO_HEADER));
            int end_idx = 0;
            bool isCompleteCrypto = false;
            bool isSPS = false;

            // The header is read straight from the first bytes of the frame, so frameData must
            // hold at least start_idx bytes.
            fixed (byte* t = frameData)
            {
                videoHeader = (MEDIA_VIDEO_HEADER)Marshal.PtrToStructure((IntPtr)t, typeof(MEDIA_VIDEO_HEADER));
            }

        
            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            // IV and key derivation must match DecryptData exactly. With PaddingMode.None every
            // TransformFinalBlock input must be a multiple of 16 bytes, which the rounding below
            // ensures.
            RijndaelCipher.IV = Create128Hash("EXAMPLECORP_SYSTEM");
            RijndaelCipher.Key = CreateHashFromKey(req.GetKey(), req.GetAlgorithm());
            RijndaelCipher.Mode = CipherMode.CBC;
            RijndaelCipher.Padding = PaddingMode.None;

            ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(RijndaelCipher.Key, RijndaelCipher.IV);

            // For H.264 the frame is scanned from the end of the header for the bytes 00 00 01
            // followed by a fourth byte. A match from the first two groups of fourth bytes ends
            // the scan and fixes the region. The third group only moves start_idx past its marker
            // and keeps scanning. If nothing matches, isCompleteCrypto stays false and
            // ERR_COMPLETE_PARTIAL is returned.
            if (videoHeader.codec_type == (int)MEDIA_CODEC_TYPE.MEDIA_CODEC_H264)
            {
                //Find Sub Header
                for (int i = start_idx; i + 3 < frameData.Length; i++)
                {
                    if (frameData[i] == 0x00 &&
                        frameData[i + 1] == 0x00 &&
                        frameData[i + 2] == 0x01)
                    {
                        if (frameData[i + 3] == 0x65 ||
                            frameData[i + 3] == 0x45 ||
                            frameData[i + 3] == 0x25)
                        {
                            // The region runs from start_idx to just before this start code, and a
                            // second 16-byte region after the marker is handled under isSPS.
                            // Example: start_idx 44 and a match at i 80 give end_idx 79.
                            end_idx = i - 1;
                            isCompleteCrypto = true;
                            isSPS = true;
                            break;
                        }
                        else if (frameData[i + 3] == 0x21 ||
                            frameData[i + 3] == 0x41 ||
                            frameData[i + 3] == 0x61)
                        {
                            // The 16 bytes right after this marker form the only header region; a
                            // match at i 60 gives bytes 64 to 79.
                            start_idx = i + 4;
                            end_idx = start_idx + (int)CryptoHeaderSize.H264_SLICE;
                            isCompleteCrypto = true;
                            break;
                        }
                        else if (frameData[i + 3] == 0x67 ||
                            frameData[i + 3] == 0x47 ||
                            frameData[i + 3] == 0x27)
                        {
                            // A later match from the first group then makes its region begin right
                            // after this marker.
                            start_idx = i + 4;
                            continue;
                        }
                    }
                }
            }
            else if (videoHeader.codec_type == (int)MEDIA_CODEC_TYPE.MEDIA_CODEC_MJPEG)
            {
                // MJPEG needs no scan: the region is the 640 bytes right after the header.
                end_idx = start_idx + (int)CryptoHeaderSize.MJPEG;
                isCompleteCrypto = true;
            }
            else
            {
                ret = CRYPTO_RESULT.ERR_MEDIA;
                goto Func_End;
            }

            // The guard below needs at least one whole 16-byte block inside the frame. For isSPS
            // it also needs room for the second block at end_idx + 5 (with end_idx 79, length at
            // least 100). Failing it returns ERR_HEADER_PROT with frameData still unchanged.
            if (isCompleteCrypto)
            {
                //CalCulate Round Pos
                int pos = (end_idx - start_idx) - ((end_idx - start_idx) % 16);
                // pos is the region length rounded down to a multiple of 16: start 44 and end 79
                // give 35 - 3 = 32, so bytes 44 to 75 are enciphered and the 3 after them stay
                // clear.
                data = new byte[pos];

                //BLock Cipher Only 16Byte Round;
                //Check Protecting Buffer OverRun
                if (pos >= (int)CryptoHeaderSize.H264_SLICE && frameData.Length >= (start_idx + pos) &&
                    (!isSPS || frameData.Length >= (end_idx + 5 + (int)CryptoHeaderSize.H264_SLICE)))
                {
                    fixed (byte* e = data)
                    {
                        Marshal.Copy(frameData, start_idx, (IntPtr)e, pos);
                    }

                    //Before Start
                    videoHeader.encryptChecksum = CalcCheckSum(RijndaelCipher.Key, RijndaelCipher.Key.Length);
                    // DecryptData splits this byte with the masks 0x0F and 0xF0, so the sum
                    // round-trips only while the algorithm value fits the low four bits and the
                    // type value the high four.
                    videoHeader.encryptInfo = (byte)((int)req.GetType() + ((int)req.GetAlgorithm()));

                    fixed (byte* f = frameData)
                    {
                        // Writes the updated header back over the first start_idx bytes before any
                        // region is enciphered.
                        Marshal.StructureToPtr(videoHeader, (IntPtr)f, false);
                    }

                    
                    // Each region goes through its own TransformFinalBlock call, so DecryptData
                    // must cut exactly the same regions in the same order to get the plaintext
                    // back.
                    data = Encryptor.TransformFinalBlock(data, 0, data.Length);
                    fixed (byte* g = frameData)
                    {
                        Marshal.Copy(data, 0, (IntPtr)(g + start_idx), data.Length);
                    }

                    // The second region begins at end_idx + 5, the byte right after the four-byte
                    // marker that starts at end_idx + 1. With end_idx 79 it covers bytes 84 to 99,
                    // and end_idx becomes 100 for the full-mode tail.
                    if (isSPS)
                    {
                        //Find Sub-Header to pass....
                        start_idx = end_idx + 5;
                        end_idx = start_idx + (int)CryptoHeaderSize.H264_SLICE;

                        byte[] temp_frame = new byte[end_idx - start_idx];
                        fixed (byte* t = temp_frame)
                        {
                            Marshal.Copy(frameData, start_idx, (IntPtr)t, temp_frame.Length);
                        }
                        temp_frame = Encryptor.TransformFinalBlock(temp_frame, 0, temp_frame.Length);

                        fixed (byte* t = frameData)
                        {
                            Marshal.Copy(temp_frame, 0, (IntPtr)(t + start_idx), temp_frame.Length);
                        }
                    }
                }
                else
                {
                    ret = CRYPTO_RESULT.ERR_HEADER_PROT;
                    goto Func_End;
                }

                // In full mode everything after end_idx is enciphered too. If this step fails with
                // ERR_DATA_PROT, the header fields and the header region have already been changed
                // in frameData.
                if (req.GetType() == RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL)
                {
                    // Tail length rounded down to 16: length 1000 and end_idx 100 give 900 - 4 =
                    // 896, so bytes 100 to 995 are enciphered and the last 4 stay clear.
                    int whole_pos = frameData.Length - end_idx - ((frameData.Length - end_idx) % 16);

                    if (whole_pos >= (int)CryptoHeaderSize.H264_SLICE && frameData.Length >= (end_idx + whole_pos))
                    {
                        tail = new byte[whole_pos];

                        fixed (byte* t = tail)
                        {
                            Marshal.Copy(frameData, end_idx, (IntPtr)t, whole_pos);
                        }

                        tail = Encryptor.TransformFinalBlock(tail, 0, tail.Length);
                        fixed (byte* t = frameData)
                        {
                            Marshal.Copy(tail, 0, (IntPtr)(t + end_idx), tail.Length);
                        }
                    }
                    else
                    {
                        ret = CRYPTO_RESULT.ERR_DATA_PROT;
                        goto Func_End;
                    }
                }

                
                ret = CRYPTO_RESULT.SUCCESS;

            }
            else
            {
                ret = CRYPTO_RESULT.ERR_COMPLETE_PARTIAL;
                goto Func_End;
            }

            // Every goto and the normal path end here, so both cipher objects are disposed before
            // ret is returned.
            Func_End:
                RijndaelCipher.Dispose();
                Encryptor.Dispose();

                return ret;
        }

        /// <summary>
        /// Reverses EncryptData in place. The caller gives the same key string that was used to
        /// encrypt. The algorithm and whether the tail was enciphered come from the header's
        /// encryptInfo byte rather than from the caller.
        /// </summary>
        public unsafe CRYPTO_RESULT DecryptData(ref byte[] frameData, string encryptionKey)
        {
            MEDIA_VIDEO_HEADER videoHeader = new MEDIA_VIDEO_HEADER();

            byte[] data;
            byte[] data2;
            byte[] tail;
            CRYPTO_RESULT ret = CRYPTO_RESULT.ERR;


            fixed (byte* t = frameData)
            {
                videoHeader = (MEDIA_VIDEO_HEADER)Marshal.PtrToStructure((IntPtr)t, typeof(MEDIA_VIDEO_HEADER));
            }

            // The masks split encryptInfo without shifting, so type keeps its high-bit value and
            // is compared to RECORD_ENC_FULL cast to byte as is.
            byte algorithm = (byte)(videoHeader.encryptInfo & 0X0F);
            byte type =      (byte)(videoHeader.encryptInfo & 0XF0);

            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            RijndaelCipher.IV = Create128Hash("EXAMPLECORP_SYSTEM");
            // A low nibble that is neither AES128 nor AES256 falls back to the 16-byte MD5 key in
            // CreateHashFromKey.
            RijndaelCipher.Key = CreateHashFromKey(encryptionKey, (RECORD_ENCRYPT_ALGORITHM)algorithm);
            RijndaelCipher.Mode = CipherMode.CBC;
            RijndaelCipher.Padding = PaddingMode.None;

            ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(RijndaelCipher.Key, RijndaelCipher.IV);

            int start_idx = Marshal.SizeOf(typeof(MEDIA_VIDEO_HEADER));
            int end_idx = 0;
            bool isCompleteCrypto = false;
            bool isSPS = false;

            // A zero encryptInfo marks a frame that was never encrypted or one this method already
            // restored.
            if(videoHeader.encryptInfo.Equals((byte)0) )
            {
                ret = CRYPTO_RESULT.NOT_CRYPTO;
                goto Func_End;
            }

            // The checksum is a single XOR byte of the derived key, so a mismatch means a wrong
            // key or algorithm, but a match does not prove the key is right.
            if (!CalcCheckSum(RijndaelCipher.Key, RijndaelCipher.Key.Length).Equals(videoHeader.encryptChecksum))
            {
                ret = CRYPTO_RESULT.ERR_CHECKSUM;
                goto Func_End;
            }


            // This is the same boundary search as in EncryptData and must yield the same start_idx
            // and end_idx, or the decrypted bytes will not line up with the enciphered ones.
            if (videoHeader.codec_type == (int)MEDIA_CODEC_TYPE.MEDIA_CODEC_H264)
            {
                //Find Sub Header
                for (int i = start_idx; i + 3 < frameData.Length; i++)
                {
                    if (frameData[i] == 0x00 &&
                        frameData[i + 1] == 0x00 &&
                        frameData[i + 2] == 0x01)
                    {
                        if (frameData[i + 3] == 0x65 ||
                            frameData[i + 3] == 0x45 ||
                            frameData[i + 3] == 0x25)
                        {
                            end_idx = i - 1;
                            isCompleteCrypto = true;
                            isSPS = true;
                            break;
                        }
                        else if (frameData[i + 3] == 0x21 ||
                            frameData[i + 3] == 0x41 ||
                            frameData[i + 3] == 0x61)
                        {
                            start_idx = i + 4;
                            end_idx = start_idx + (int)CryptoHeaderSize.H264_SLICE;
                            isCompleteCrypto = true;
                            break;
                        }
                        else if (frameData[i + 3] == 0x67 ||
                            frameData[i + 3] == 0x47 ||
                            frameData[i + 3] == 0x27)
                        {
                            start_idx = i + 4;
                            continue;
                        }
                    }
                }
            }
            else if (videoHeader.codec_type == (int)MEDIA_CODEC_TYPE.MEDIA_CODEC_MJPEG)
            {
                end_idx = start_idx + (int)CryptoHeaderSize.MJPEG;
                isCompleteCrypto = true;
            }
            else
            {
                ret = CRYPTO_RESULT.ERR_MEDIA;
                goto Func_End;
            }

            if (isCompleteCrypto)
            {
                //Calculate Round Pos
                int pos = (end_idx - start_idx) - ((end_idx - start_idx) % 16);

                //BLock Cipher Only 16Byte Round;
                if (pos >= (int)CryptoHeaderSize.H264_SLICE && frameData.Length >= (start_idx + pos) &&
                    (!isSPS || frameData.Length >= (end_idx + 5 + (int)CryptoHeaderSize.H264_SLICE)))
                {
                    data = new byte[pos];
                    fixed (byte* e = data)
                    {
                        Marshal.Copy(frameData, start_idx, (IntPtr)e, pos);
                    }

                    data = Decryptor.TransformFinalBlock(data, 0, data.Length);
                    fixed (byte* e = frameData)
                    {
                        Marshal.Copy(data, 0, (IntPtr)(e + start_idx), data.Length);
                    }

                    // Mirrors the second 16-byte region that EncryptData enciphers right after the
                    // marker.
                    if (isSPS)
                    {
                        //Find Sub-Header To Pass
                        start_idx = end_idx + 5;
                        end_idx = start_idx + (int)CryptoHeaderSize.H264_SLICE;

                        data2 = new byte[end_idx - start_idx];
                        fixed (byte* e = data2)
                        {
                            Marshal.Copy(frameData, start_idx, (IntPtr)e, data2.Length);
                        }
                        data2 = Decryptor.TransformFinalBlock(data2, 0, data2.Length);
                        fixed (byte* e = frameData)
                        {
                            Marshal.Copy(data2, 0, (IntPtr)(e + start_idx), data2.Length);
                        }
                    }
                }
                else
                {
                    ret = CRYPTO_RESULT.ERR_HEADER_PROT;
                    goto Func_End;
                }

                // Only frames marked as full encryption get their tail deciphered, using the same
                // rounding down to 16 bytes from end_idx.
                if (type.Equals((byte)CommonLib.RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL))
                {
                    //Calculate Round Pos
                    int whole_pos = frameData.Length - end_idx - ((frameData.Length - end_idx) % 16);

                    if (whole_pos >= (int)CryptoHeaderSize.H264_SLICE && frameData.Length >= (end_idx + whole_pos))
                    {
                        //BLock Cipher Only 16Byte Round;
                        tail = new byte[whole_pos];

                        fixed (byte* e = tail)
                        {
                            Marshal.Copy(frameData, end_idx, (IntPtr)e, whole_pos);
                        }

                        tail = Decryptor.TransformFinalBlock(tail, 0, tail.Length);
                        fixed (byte* e = frameData)
                        {
                            Marshal.Copy(tail, 0, (IntPtr)(e + end_idx), tail.Length);
                        }
                    }
                    else
                    {
                        ret = CRYPTO_RESULT.ERR_DATA_PROT;
                        goto Func_End;
                    }
                }

                // Clearing both fields and writing the header back makes a repeated call return
                // NOT_CRYPTO instead of deciphering twice.
                videoHeader.encryptChecksum = 0;
                videoHeader.encryptInfo = 0;
                fixed (byte* t = frameData)
                {
                    Marshal.StructureToPtr(videoHeader, (IntPtr)t, false);
                }

                ret = CRYPTO_RESULT.SUCCESS;
            }
            else
            {
                ret = CRYPTO_RESULT.ERR_COMPLETE_PARTIAL;
                goto Func_End;
            }

            Func_End:
                RijndaelCipher.Dispose();
                Decryptor.Dispose();

                return ret;
        }

        /// <summary>
        /// Starting from 0xff and inverting at the end cancel out, so the result equals the plain
        /// XOR of the first len bytes. For example {0x01, 0x02} gives 0xfc, which inverts to 0x03.
        /// len must not exceed byteArr.Length.
        /// </summary>
        private byte CalcCheckSum(byte[] byteArr, int len)
        {
            byte check = 0xff;

            for (int i = 0; i < len; i++)
            {
                check = (byte)(check ^ byteArr[i]);
            }

            return (byte)(~check);
        }

        /// <summary>
        /// AES128 maps to a 16-byte MD5 key and AES256 to a 32-byte SHA-256 key. Any other value
        /// also gets the 16-byte MD5 key, which the cipher takes as a 128-bit key.
        /// </summary>
        private byte[] CreateHashFromKey(string strKey, RECORD_ENCRYPT_ALGORITHM alg)
        {
            switch (alg)
            {
                case RECORD_ENCRYPT_ALGORITHM.ALG_AES128:
                {
                    return Create128Hash(strKey);
                }
                case RECORD_ENCRYPT_ALGORITHM.ALG_AES256:
                {
                    return Create256Hash(strKey);
                }
                default:
                {
                    return Create128Hash(strKey);
                }
            }
        }

        /// <summary>
        /// Hashes the UTF-16 little-endian bytes of the string (Encoding.Unicode), so the same text
        /// yields the same 16 bytes in both methods. The IV also uses this, and 16 bytes matches
        /// the AES block size.
        /// </summary>
        private byte[] Create128Hash(string strKey)
        {
            MD5 md5 = MD5.Create();
            if (md5 != null)
            {
                byte[] key_hash = md5.ComputeHash(Encoding.Unicode.GetBytes(strKey));
                md5.Dispose();

                return key_hash;
            }

            return null;
        }

        /// <summary>
        /// Uses the same string encoding as Create128Hash, but SHA-256 gives 32 bytes, the size of
        /// an AES-256 key.
        /// </summary>
        private byte[] Create256Hash(string strKey)
        {
            SHA256 sha256 = SHA256.Create();
            if (sha256 != null)
            {
                byte[] key_hash = sha256.ComputeHash(Encoding.Unicode.GetBytes(strKey));
                sha256.Dispose();

                return key_hash;
            }
            return null;
        }
    }
}
