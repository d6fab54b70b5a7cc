/*
 * An exception that carries a CryptoError code, set by the constructor or setErr and read back
 * through getErr.
 */
using System;

namespace DllCryptoLib
{
	class CryptoExeption: Exception 
	{
		private CryptoError err;

		public CryptoExeption(CryptoError _err)
        {
            this.err = _err;
		}

		public void setErr(CryptoError _err)
        {
            this.err = _err;
		}

        public CryptoError getErr()
        {
            return err;
		}
	}
}
