/*
 * Adds to LogRecord a dictionary of parameters that can only be set by the constructor, and the
 * two-argument constructor supplies an empty property sequence. The dictionary is kept by
 * reference, so any later changes the caller makes to it show through Params.
 */
using System.Collections.Generic;
using System.Linq;

namespace ohLog.Records
{
	// Represents a parameterised log record with properties
	public class LogRecordParams : LogRecord, ILogRecordParams
	{
		private IDictionary<string, object>	iParams;

		// Constructors
		public LogRecordParams(string aMessage, IDictionary<string, object> aParams)
			:	this(aMessage, aParams, Enumerable.Empty<LogProperty>())
		{}
		
		public LogRecordParams(string aMessage, IDictionary<string, object> aParams, IEnumerable<LogProperty> aProperties)
			:	base(aMessage, aProperties)
		{
			iParams = aParams;
		}

		// Implements ILogRecordParams.
		// The parameters assiciated with this record
		public IDictionary<string, object> Params		{ get { return iParams; } }
	}
}
