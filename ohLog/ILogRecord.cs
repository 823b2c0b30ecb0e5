/*
 * Declares a read-only view of a log record: the creation time as a string, the message, and a
 * sequence of concrete LogProperty values.
 */
using System.Collections.Generic;
using ohLog.Records;

namespace ohLog
{
	// Provides an interface for a log record
	public interface ILogRecord
	{
		// Retrieves the [Created] time and date of the log record
		string		CreatedAt	{ get; }
		// Retrieves the [Message] string of the log record
		string		Message		{ get; }
		IEnumerable<LogProperty> Properties { get; }
	}
}
