/*
 * Declares a log that writes strings, derives an ILog from a key and value, and exposes its
 * prepender.
 */
using System;
using ohLog.Interfaces;

namespace ohLog
{
	// Provides an interface for writing log messages
	public interface ILog
	{
		//	Writes the [args] to the log
		void		Write(String aValue);
		void		Write(String aValue, Exception aException);
		ILog		With(string aKey, Object aValue);
		
		//	Retrieves the [iLogPrepender]
		ILogPrepender LogPrepender { get; }
	}
}
