using System;

namespace ohLog
{
	// Provides an interface for an exception log record
	public interface ILogRecordException : ILogRecord
	{
		// Retrieves the [Exception] of the log record
		Exception	Exception	{ get; }
	}
}
