/*
 * Declares an appender with two families of Write overloads, one with a property sequence and one
 * without, each covering plain, formatted, parameterised and exception messages. The formatter can
 * be swapped through Format, and LogText and LogEntryCount report what has been written.
 */
using System;
using System.Collections.Generic;
using ohLog.Records;

namespace ohLog
{
	// Provides an interface for appending to a log
	public interface ILogAppender
	{
		// Formats and writes a simple message
		void Write(string aMessage, IEnumerable<LogProperty> aProperties);
		// Formats and writes a string using the specified format
		void Write(string aFormat, IEnumerable<LogProperty> aProperties, params object[] aArgs);
		// Writes a message and dictionary of parameters
		void Write(string aMessage, IDictionary<string, object> aParams, IEnumerable<LogProperty> aProperties);
		// Write a message and exception
		void Write(string aMessage, Exception aException, IEnumerable<LogProperty> aProperties);

		// Formats and writes a simple message
		void Write(string aMessage);
		// Formats and writes a string using the specified format
		void Write(string aFormat, params object[] aArg);
		// Writes a message and dictionary of parameters
		void Write(string aMessage, IDictionary<string, object> aParams);
		// Write a message and exception
		void Write(string aMessage, Exception aException);

		// Retrieves the [Formatter] to be used
		ILogFormatter Format		{ get; set; }

		// Retreives the contents of the log
		string		LogText			{ get; }
		/// <summary>
		/// The count is a uint, so it can never be negative.
		/// </summary>
		uint		LogEntryCount	{ get; }
	}
}
