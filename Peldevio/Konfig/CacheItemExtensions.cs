/*
 * Adds helpers to ICacheItem for reading its whole content as bytes or as UTF-8 text. It also adds
 * helpers to ICache for checking or fetching by Uri, where Key first turns the Uri into a storage
 * key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Peldevio.Konfig
{
    public static class CacheItemExtensions
    {
        public static byte[] Data(this ICacheItem aItem)
        {
            using (var ms = new MemoryStream())
            {
                using (var stream = aItem.OpenRead())
                {
                    stream.CopyTo(ms);
                }
                return ms.ToArray();
            }
        }

        public static string DataUtf8(this ICacheItem aItem)
        {
            return Encoding.UTF8.GetString(aItem.Data());
        }

        public static bool Exists(this ICache aCache, Uri aUri)
        {
            var key = Key(aUri);
            return aCache.Exists(key);
        }

        public static Task<ICacheItem> Fetch(this ICache aCache, Uri aUri, Action<Int64, Int64> aProgress, byte [] aValidateMd5)
        {
            var key = Key(aUri);
            return aCache.Fetch(key, aUri, aProgress, aValidateMd5);
        }

        private static string Key(Uri aUri)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(aUri.AbsoluteUri);
                var hash = md5.ComputeHash(bytes);
                return Path.GetFileName(aUri.AbsolutePath) + "-" + string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
