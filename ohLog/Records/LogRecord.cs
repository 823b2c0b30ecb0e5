/*
 * Holds one log entry: a timestamp string, a message and a sequence of properties. The
 * parameterless constructor leaves all three null, to be filled in through the setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ohLog.Records
{
	// Represents a log record with properties
	public class LogRecord : ILogRecord
	{
		private string				iCreatedAt;
		private string				iMessage;
		private IEnumerable<LogProperty> iProperties;

		// Constructors
		public LogRecord() {}
		
		public LogRecord(String aMessage)
		{
			iCreatedAt = DateTime.Now.ToString();
			iMessage = aMessage;
			iProperties = Enumerable.Empty<LogProperty>();
		}
		
		public LogRecord(String aMessage, IEnumerable<LogProperty> aProperties)
			:	this(aMessage)
		{
			// This runs after the one-argument constructor has already stamped the time and set an
			// empty sequence, so passing a null aProperties replaces that sequence with null.
			iProperties = aProperties;
		}
		
		public string CreatedAt		{ get{ return iCreatedAt; } set{ iCreatedAt = value; } }
		public String Message		{ get{ return iMessage; } set{ iMessage = value; } }
		public IEnumerable<LogProperty> Properties { get{ return iProperties; } set{ iProperties = value; } }
	}
}
