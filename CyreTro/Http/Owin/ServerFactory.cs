/*
 * Creates an OwinServer from an OWIN application delegate and a properties dictionary;
 * HttpFramework calls Create on each rebuild and disposes what it returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreTro.Http;

namespace CyreTro.Http.Owin
{
    public class ServerFactory
    {
        public ServerFactory()
        {
        }

        public static IDisposable Create(Func<IDictionary<string, object>, Task> aApp, IDictionary<string, object> aProperties)
        {
            return new OwinServer(aApp, aProperties);
        }
    }
}
