/*
 * An ICache fetches a key from a URI, reporting progress and checking against an MD5, and returns
 * an ICacheItem to read. ICacheStorage keeps entries by string key and can invalidate a single
 * entry.
 */
using System;
using System.IO;

namespace Peldevio.Konfig
{
    public interface ICache
    {
        bool Exists(string aKey);
        System.Threading.Tasks.Task<ICacheItem> Fetch(string aKey, Uri aUri, Action<long, long> aProgress, byte[] aValidateMd5);
    }

    public interface ICacheStorage
    {
        bool Exists(string aKey);

        Stream OpenWrite(string aKey);
        Stream OpenRead(string aKey);

        void Invalidate(string aKey);
    }

    public interface ICacheItem
    {
        Stream OpenRead();
    }
}
