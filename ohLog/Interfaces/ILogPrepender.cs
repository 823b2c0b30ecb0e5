using System;
using System.Collections.Generic;
using ohLog.Records;

namespace ohLog.Interfaces
{
	// Provides an interface for appending to a log
	public interface ILogPrepender
	{
		// Formats and writes a simple message
		void Write(string aMessage, IEnumerable<LogProperty> aProperties);
		// Formats and writes a string using the specified format
		void Write(string aFormat, IEnumerable<LogProperty> aProperties, params object[] aArgs);
		// Writes a message and dictionary of parameters
		void Write(string aMessage, IDictionary<string, object> aParams, IEnumerable<LogProperty> aProperties);
		// Write a message and exception
		void Write(string aMessage, Exception aException, IEnumerable<LogProperty> aProperties);
	}
}
