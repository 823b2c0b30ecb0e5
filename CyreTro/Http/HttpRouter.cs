/*
 * Dispatches a request on its first path segment: a registered handler gets an environment with
 * that segment removed, while an empty path or an unknown segment goes to the default handler,
 * whose parameterless form returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyreTro.Http
{
    public class HttpRouter
    {
        readonly Func<IHttpEnvironment, Task> iDefault;
        readonly Dictionary<string, Func<IHttpEnvironment, Task>> iRoutes;

        public HttpRouter() : this(e => null)
        {
        }

        public HttpRouter(Func<IHttpEnvironment, Task> aDefault)
        {
            iDefault = aDefault;
            iRoutes = new Dictionary<string, Func<IHttpEnvironment, Task>>();
        }

        public void Add(string aLabel, Func<IHttpEnvironment, Task> aHandler)
        {
            // Labels match exactly and case-sensitively, and adding the same label twice throws
            // ArgumentException.
            iRoutes.Add(aLabel, aHandler);
        }

        public Task HandleRequest(IHttpEnvironment aEnvironment)
        {
            if (aEnvironment.Path.Any())
            {
                string label = aEnvironment.Path.First();
                Func<IHttpEnvironment, Task> handler;
                if (iRoutes.TryGetValue(label, out handler))
                {
                    // With "api" registered, /api/items reaches its handler with Path ["items"].
                    return (handler(aEnvironment.Skip()));
                }
            }
            return (iDefault(aEnvironment));
        }

        public Task HandleRequest(IDictionary<string, object> aEnvironment)
        {
            return (HandleRequest(new HttpEnvironment(aEnvironment)));
        } 
    }
}
