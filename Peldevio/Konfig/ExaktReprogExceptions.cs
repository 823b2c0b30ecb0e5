/*
 * Both types add no state and only pass the message and cause to Exception, so catch blocks tell
 * them apart by type alone.
 */
using System;

namespace Peldevio.Konfig
{
    public class ExaktReprogDeviceException : Exception
    {
        public ExaktReprogDeviceException(string aMessage, Exception aInnerException) : base(aMessage, aInnerException) { }
    }
    public class ExaktReprogCompilerException : Exception
    {
        public ExaktReprogCompilerException(string aMessage, Exception aInnerException) : base(aMessage, aInnerException) { }
    }
}
