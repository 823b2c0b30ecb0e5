/*
 * Adds to LogRecord an exception that can only be set by the constructor. The shorter constructor
 * passes on an empty property sequence, and the base constructor stamps the creation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ohLog.Records
{
	// Represents an exception log record with properties
	public class LogRecordException : LogRecord, ILogRecordException
	{
		// Constructors
		public LogRecordException(string aMessage, Exception aException, IEnumerable<LogProperty> aProperties)
			:	base(aMessage, aProperties)
		{
			iException = aException;
		}

		public LogRecordException(string aMessage, Exception aException)
			:	this(aMessage, aException, Enumerable.Empty<LogProperty>())
		{}

		private Exception		iException;

		// Implements ILogRecordException.
		// The exception associated with this record
		public Exception Exception					{ get { return iException; } }
	}
}
