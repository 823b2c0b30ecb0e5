using System.Collections.Generic;

namespace ohLog
{
	// Provides an interface for a parameterised log record
	public interface ILogRecordParams : ILogRecord
	{
		// Retrieves the [Params] of the log record
		IDictionary<string, object> Params		{ get; }
	}
}
