/*
 * Wraps another ICacheStorage so that data is encrypted as it is written and decrypted as it is
 * read, using the transforms of an IEncryptionProvider. Keys, Exists and Invalidate pass straight
 * through, so keys are stored unencrypted.
 */
using System.IO;
using System.Security.Cryptography;

namespace Peldevio.Konfig
{
	public class CacheStorageEncrypted : ICacheStorage
	{
        class CryptoStreamWrapper : CryptoStream
        {
            private readonly Stream iStream;

            public CryptoStreamWrapper(Stream aStream, ICryptoTransform aTransform, CryptoStreamMode aMode)
                : base(aStream, aTransform, aMode)
            {
                iStream = aStream;
            }

            protected override void Dispose(bool disposing)
            {
                try
                {
                    base.Dispose(disposing);
                }
                catch (CryptographicException)
                {   // FlushFinalBlock gets called on disposal, which can fail with a cryptographic exception.
                    // If this occurs dispose iStream to clean up any low level resources and rethrow.
                    if (disposing)
                    {
                        iStream.Dispose();
                    }
                    throw;
                }
            }
        }

		private ICacheStorage iStorage;
		private IEncryptionProvider iEncryption;

		public CacheStorageEncrypted(ICacheStorage aStorage, IEncryptionProvider aEncryption)
		{
			iStorage = aStorage;
			iEncryption = aEncryption;
		}

        public bool Exists(string aKey)
        {
            return iStorage.Exists(aKey);
        }

        public Stream OpenWrite(string aKey)
		{
			// The caller must dispose the returned stream for the write to finish, because a
			// CryptoStream in write mode emits its final block only on disposal or
			// FlushFinalBlock.
			return new CryptoStreamWrapper(iStorage.OpenWrite(aKey), iEncryption.Encryptor, CryptoStreamMode.Write);
		}

		public Stream OpenRead(string aKey)
		{
			// Decryption happens as the caller reads, so plaintext exists only in the caller's
			// buffers.
			return new CryptoStreamWrapper(iStorage.OpenRead(aKey), iEncryption.Decryptor, CryptoStreamMode.Read);
		}

        public void Invalidate(string aKey)
        {
            iStorage.Invalidate(aKey);
        }
	}
}
