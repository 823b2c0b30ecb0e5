/*
 * Declares a store of byte streams addressed by string keys. The extension methods read a whole
 * entry into a byte array or write a byte array as a whole entry. Each opens one stream and
 * disposes it before returning, so any layered stream such as an encrypting one finishes its
 * output within the call.
 */
using System;
using System.IO;
using System.Linq;

namespace Peldevio.Konfig
{
    public interface ICacheStorage
    {
        bool Exists(string aKey);
        Stream OpenWrite(string aKey);
        Stream OpenRead(string aKey);
        void Invalidate(string aKey);
    }

    public static class CacheStorageExtensions
    {
        public static byte[] Read(this ICacheStorage aCacheStorage, string aKey)
        {
            using (var ms = new MemoryStream())
            {
                using (var stream = aCacheStorage.OpenRead(aKey))
                {
                    stream.CopyTo(ms);
                }
                return ms.ToArray();
            }
        }

        public static void Write(this ICacheStorage aCacheStorage, string aKey, byte[] aData)
        {
            using (var stream = aCacheStorage.OpenWrite(aKey))
            {
                stream.Write(aData, 0, aData.Length);
            }
        }
    }
}
