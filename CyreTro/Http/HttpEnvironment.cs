/*
 * Wraps an OWIN environment dictionary as an IHttpEnvironment that exposes the request path as
 * unescaped segments and reads or writes any entry by key, with typed extension accessors for the
 * standard OWIN keys. Skip produces a view one segment shorter and writes the shortened path back
 * into the same dictionary, which is how HttpRouter hands a sub-path to each handler. Passing a
 * null key to the indexer returns the whole dictionary, and Environment relies on that to reach
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace CyreTro.Http
{
    // See http://owin.org/
    // This is the interface used to communicate environment variables between an HttpServer and the user

    public class HttpEnvironment : IHttpEnvironment
    {
        readonly IDictionary<string, object> iEnvironment;
        readonly IEnumerable<string> iPath;

        public HttpEnvironment(IDictionary<string, object> aEnvironment)
        {
            iEnvironment = aEnvironment;
            // The path string is taken once, here; because SplitPath is an iterator, the split
            // itself runs each time Path is enumerated, over the string captured now, so later
            // writes to owin.RequestPath do not change this Path.
            iPath = SplitPath(iEnvironment["owin.RequestPath"] as string);
        }

        IEnumerable<string> SplitPath(string aPath)
        {
            string[] split = aPath.Split('/');
            foreach (string segment in split)
            {
                // Empty segments from leading, trailing or doubled slashes are dropped and each
                // remaining segment is percent-decoded, so "/a//b%20c/" gives "a" and "b c".
                if (segment.Length > 0)
                    yield return Uri.UnescapeDataString(segment);
            }
            yield break;
        }

        #region IHttpEnvironment Members

        public IEnumerable<string> Path
        {
            get
            {
                return (iPath);
            }
        }

        public object this[string aKey]
        {
            get
            {
                return (aKey == null ? iEnvironment : iEnvironment[aKey]);
            }
            set
            {
                iEnvironment[aKey] = value;
            }
        }
        #endregion
    }

    class HttpEnvironmentSkip : IHttpEnvironment
    {
        readonly IDictionary<string, object> iEnvironment;
        readonly IEnumerable<string> iPath;

        public HttpEnvironmentSkip(IHttpEnvironment aEnvironment)
        {
            iEnvironment = aEnvironment.Environment();
            iPath = aEnvironment.Path.Skip<string>(1);
            // The shortened path is joined from the decoded segments with no leading slash and
            // stored in the dictionary shared with the parent, so "/api/x/y" gives Path ["x","y"]
            // and owin.RequestPath "x/y", and the parent's dictionary sees that same value.
            iEnvironment["owin.RequestPath"] = String.Join("/", iPath);
        }

        #region IHttpEnvironment Members

        public IEnumerable<string> Path
        {
            get
            {
                return (iPath);
            }
        }

        public object this[string aKey]
        {
            get
            {
                return (aKey == null ? iEnvironment : iEnvironment[aKey]);
            }
            set
            {
                iEnvironment[aKey] = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Getters use "as", so a value of another type reads as null; StatusCode and CancellationToken
    /// use direct casts instead, so a null or differently typed value throws.
    /// </summary>
    public static class HttpEnvironmentExtensions
    {
        public static IHttpEnvironment Skip(this IHttpEnvironment aEnvironment)
        {
            return (new HttpEnvironmentSkip(aEnvironment));
        }

        public static string Method(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.RequestMethod"] as string);
        }

        public static string Scheme(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.RequestScheme"] as string);
        }

        public static string Query(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.RequestQueryString"] as string);
        }

        public static IDictionary<string, string[]> RequestHeaders(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.RequestHeaders"] as IDictionary<string, string[]>);
        }

        public static string RequestProtocol(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.RequestProtocol"] as string);
        }

        public static Stream RequestBody(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.RequestBody"] as Stream);
        }

        public static int StatusCode(this IHttpEnvironment aEnvironment)
        {
            return ((int)aEnvironment["owin.ResponseStatusCode"]);
        }

        public static void SetStatusCode(this IHttpEnvironment aEnvironment, int aValue)
        {
            // Writes through the indexer, so when the dictionary is an OwinEnvironment the new
            // code also reaches the response handler.
            aEnvironment["owin.ResponseStatusCode"] = aValue;
        }

        public static string ReasonPhrase(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.ResponseReasonPhrase"] as string);
        }

        public static void SetReasonPhrase(this IHttpEnvironment aEnvironment, string aValue)
        {
            aEnvironment["owin.ResponseReasonPhrase"] = aValue;
        }

        public static string ResponseProtocol(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.ResponseProtocol"] as string);
        }

        public static void SetResponseProtocol(this IHttpEnvironment aEnvironment, string aValue)
        {
            aEnvironment["owin.ResponseProtocol"] = aValue;
        }

        public static IDictionary<string, string[]> ResponseHeaders(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.ResponseHeaders"] as IDictionary<string, string[]>);
        }

        public static Stream ResponseBody(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment["owin.ResponseBody"] as Stream);
        }

        public static System.Threading.CancellationToken CancellationToken(this IHttpEnvironment aEnvironment)
        {
            return ((System.Threading.CancellationToken)aEnvironment["owin.CallCancelled"]);
        }

        public static IDictionary<string, object> Environment(this IHttpEnvironment aEnvironment)
        {
            return (aEnvironment[null] as IDictionary<string, object>);
        }
    }
}
