/*
 * Exposes one HTTP exchange as an OWIN environment dictionary, filled at construction from the
 * received request (IHttpRx) and the response handler (IHttpTxHandler). Reads and most writes act
 * on the inner dictionary only. The one exception is the indexer setter, which also pushes the
 * response status code, reason phrase and protocol to the response handler. The request and
 * handler themselves are stored under cyretro.Request and cyretro.Response.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using CyreTro.Http;

namespace CyreTro.Http.Owin
{
    class OwinEnvironment : IDictionary<string, object>
    {
        readonly IHttpRx iRequest;
        readonly IHttpTxHandler iResponseHandler;
        readonly CancellationToken iCancellationToken;
        readonly Action iCallback;

        readonly Dictionary<string, object> iEnvironment;

        public OwinEnvironment(IHttpRx aRequest, IHttpTxHandler aResponseHandler, CancellationToken aCancellationToken, Action aCallback)
        {
            iRequest = aRequest;
            iResponseHandler = aResponseHandler;
            iCancellationToken = aCancellationToken;
            iCallback = aCallback;

            // The following environment variables are required to be defined:

            iEnvironment = new Dictionary<string, object>();
            iEnvironment.Add("cyretro.Request", aRequest);
            iEnvironment.Add("cyretro.Response", aResponseHandler);
            iEnvironment.Add("owin.RequestMethod", aRequest.Method);
            iEnvironment.Add("owin.RequestPath", aRequest.Path);
            iEnvironment.Add("owin.RequestPathBase", String.Empty);
            iEnvironment.Add("owin.RequestQueryString", aRequest.Query);
            iEnvironment.Add("owin.RequestProtocol", aRequest.Protocol);
            iEnvironment.Add("owin.RequestHeaders", aRequest.Headers);
            iEnvironment.Add("owin.RequestBody", aRequest.Stream);
            iEnvironment.Add("owin.RequestScheme", "http");
            // Status code, reason phrase and protocol are read once here; later changes made
            // directly on the handler, including through SetStatusCode, are not copied back into
            // these entries.
            iEnvironment.Add("owin.ResponseStatusCode", aResponseHandler.StatusCode);
            iEnvironment.Add("owin.ResponseReasonPhrase", aResponseHandler.ReasonPhrase);
            iEnvironment.Add("owin.ResponseProtocol", aResponseHandler.Protocol);
            iEnvironment.Add("owin.ResponseHeaders", aResponseHandler.Headers);
            iEnvironment.Add("owin.ResponseBody", aResponseHandler.Stream);
            // The token passed in becomes owin.CallCancelled, which the CancellationToken
            // extension unboxes.
            iEnvironment.Add("owin.CallCancelled", aCancellationToken);
            iEnvironment.Add("owin.Version", "1.0");
        }

        public void SetStatusCode(int aValue)
        {
            iResponseHandler.StatusCode = aValue;
        }

        #region IDictionary<string, object> Members

        /// <summary>
        /// Add, Remove and Clear touch the dictionary only, so adding a response key this way does
        /// not reach the handler. Add throws on a key that is already present, which every required
        /// OWIN key is after construction.
        /// </summary>
        public void Add(string aKey, object aValue)
        {
            iEnvironment.Add(aKey, aValue);
        }

        public bool ContainsKey(string aKey)
        {
            return iEnvironment.ContainsKey(aKey);
        }

        public ICollection<string> Keys
        {
            get { return iEnvironment.Keys; }
        }

        public bool Remove(string aKey)
        {
            return iEnvironment.Remove(aKey);
        }

        public bool TryGetValue(string aKey, out object aValue)
        {
            return iEnvironment.TryGetValue(aKey, out aValue);
        }

        public ICollection<object> Values
        {
            get { return iEnvironment.Values; }
        }

        public object this[string aKey]
        {
            get
            {
                return iEnvironment[aKey];
            }
            set
            {
                // The entry is stored before it is forwarded, so setting owin.ResponseStatusCode
                // to 404 leaves 404 in both the dictionary and the handler; the status code is
                // unboxed with a direct cast, so it must be an int.
                iEnvironment[aKey] = value;
                switch (aKey)
                {
                    case "owin.ResponseStatusCode":
                        iResponseHandler.StatusCode = (int)value;
                        break;
                    case "owin.ResponseReasonPhrase":
                        iResponseHandler.ReasonPhrase = value as string;
                        break;
                    case "owin.ResponseProtocol":
                        iResponseHandler.Protocol = value as string;
                        break;
                }
            }
        }
        #endregion

        #region ICollection<KeyValuePair<string,object>> Members

        public void Add(KeyValuePair<string, object> aItem)
        {
            iEnvironment.Add(aItem.Key, aItem.Value);
        }

        public void Clear()
        {
            iEnvironment.Clear();
        }

        public bool Contains(KeyValuePair<string, object> aItem)
        {
            // System.Linq's Contains defers to the dictionary's collection Contains, which matches
            // both key and value.
            return iEnvironment.Contains(aItem);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)iEnvironment).CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return iEnvironment.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the key whatever value it holds.
        /// </summary>
        public bool Remove(KeyValuePair<string, object> aItem)
        {
            return iEnvironment.Remove(aItem.Key);
        }

        #endregion

        #region IEnumerable<KeyValuePair<string,object>> Members

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return iEnvironment.GetEnumerator();
        }
        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return iEnvironment.GetEnumerator();
        }

        #endregion
    }
}
