using System;

namespace ohLog
{
	// Provides an interface for converting log records to a string
	public interface ILogFormatter
	{
		// Retrieves the header for the log
		string		Header	{ get; }
		// Retrieves the footer for the log
		string		Footer	{ get; }
		// Retrieves the Record Separator used to separate log records
		string		LogRecordSeparator	{ get; }
		// Formats a single log record
		String		Format(ILogRecord aLogRecord);
		// Formats a parameterised log record
		String		FormatParams(ILogRecordParams aLogRecordParams);
		// Formats a parameterised and exception log record
		String		FormatException(ILogRecordException aLogRecordException);
	}
}
