/*
 * Cache storage in a folder: each key is a file of that name, created with the folder on first
 * write. Invalidating a missing key does nothing.
 */
using System.IO;

namespace Peldevio.Konfig
{
    public class CacheStorageFile : ICacheStorage
    {
        private string iFolder;

        public CacheStorageFile(string aFolder)
        {
            iFolder = aFolder;
        }

        public bool Exists(string aKey)
        {
            return File.Exists(Filename(aKey));
        }

        public Stream OpenWrite(string aKey)
        {
            Directory.CreateDirectory(iFolder);
            return File.Create(Filename(aKey));
        }

        public Stream OpenRead(string aKey)
        {
            return File.OpenRead(Filename(aKey));
        }

        public void Invalidate(string aKey)
        {
            if (Exists(aKey))
            {
                File.Delete(Filename(aKey));
            }
        }

        private string Filename(string aKey)
        {
            return Path.Combine(iFolder, aKey);
        }
    }
}
