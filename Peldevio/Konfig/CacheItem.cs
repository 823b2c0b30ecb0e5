/*
 * Exposes one key of an ICacheStorage as an ICacheItem; each OpenRead opens a new stream on that
 * key, which the caller must dispose.
 */
using System.IO;

namespace Peldevio.Konfig
{
	public interface ICacheItem
	{
		Stream OpenRead();
	}

    public class CacheItem : ICacheItem
    {
        private string iKey;
        private ICacheStorage iStorage;

        public CacheItem(string aKey, ICacheStorage aStorage)
        {
            iKey = aKey;
            iStorage = aStorage;
        }

        public Stream OpenRead()
        {
            return iStorage.OpenRead(iKey);
        }
    }
}
