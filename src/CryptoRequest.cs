/*
 * Holds the key string, encryption type and algorithm that EncryptData reads through the getters.
 * The parameterless constructor leaves the key empty and both enums at their zero values.
 */
using CommonLib;

namespace DllCryptoLib
{
    public class CryptoRequest
    {
        RECORD_ENCRYPT_TYPE type;
        RECORD_ENCRYPT_ALGORITHM alg;
        string key = "";

        public CryptoRequest()
        {}

        public CryptoRequest(string _key, RECORD_ENCRYPT_TYPE _type, RECORD_ENCRYPT_ALGORITHM _alg)
        {
            key = _key;
            type = _type;
            alg = _alg;
        }

        public void SetData(string _key, RECORD_ENCRYPT_TYPE _type, RECORD_ENCRYPT_ALGORITHM _alg)
        {
            key = _key;
            type = _type;
            alg = _alg;
        }

        public string GetKey()
        {
            return key;
        }

        /// <summary>
        /// This GetType hides object.GetType, so it returns the encryption type only when called
        /// through a CryptoRequest reference.
        /// </summary>
        public RECORD_ENCRYPT_TYPE GetType()
        {
            return type;
        }

        public RECORD_ENCRYPT_ALGORITHM GetAlgorithm()
        {
            return alg;
        }
    }
}
