/*
 * Exception type that carries a message and, through the second constructor, an underlying
 * exception as InnerException; both constructors only pass their arguments to Exception.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldevio.ossExaktCompatibility
{
    public class ExaktJsonException : Exception
    {
        public ExaktJsonException(string aMsg)
            : base(aMsg)
        {
            // empty constructor
        }

        public ExaktJsonException(string aMsg, Exception aInner)
            : base(aMsg,aInner)
        {
            // empty constructor
        }
    }
}
