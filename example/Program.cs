/*
 * Command-line tool: reads a frame file, encrypts or decrypts it in place with CryptoLib, writes
 * the bytes out and prints the result.
 */
using System;
using System.IO;

using CommonLib;
using DllCryptoLib;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            bool encrypt = args.Length == 6 && args[0] == "encrypt";
            // Any other mode word or argument count prints usage and exits with 2.
            if (!encrypt && !(args.Length == 4 && args[0] == "decrypt"))
            {
                Console.WriteLine("usage: encrypt IN OUT KEY full|partial aes128|aes256");
                Console.WriteLine("       decrypt IN OUT KEY");
                return 2;
            }

            byte[] frame = File.ReadAllBytes(args[1]);
            CRYPTO_RESULT ret;
            if (encrypt)
            {
                // Any value but "full" selects partial; any but "aes256" selects AES-128.
                RECORD_ENCRYPT_TYPE type = args[4] == "full" ? RECORD_ENCRYPT_TYPE.RECORD_ENC_FULL : RECORD_ENCRYPT_TYPE.RECORD_ENC_PARTIAL;
                RECORD_ENCRYPT_ALGORITHM alg = args[5] == "aes256" ? RECORD_ENCRYPT_ALGORITHM.ALG_AES256 : RECORD_ENCRYPT_ALGORITHM.ALG_AES128;
                ret = new CryptoLib().EncryptData(ref frame, new CryptoRequest(args[3], type, alg));
            }
            else
            {
                ret = new CryptoLib().DecryptData(ref frame, args[3]);
            }

            // Written even on an error result; the exit code is 0 only on SUCCESS.
            File.WriteAllBytes(args[2], frame);
            Console.WriteLine(ret);
            return ret == CRYPTO_RESULT.SUCCESS ? 0 : 1;
        }
    }
}
