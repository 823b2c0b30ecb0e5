/*
 * Formats each record as one line of text: the time, the properties as key=value, the message,
 * then the parameters or the exception.
 */
using System;
using System.Linq;

namespace ohLog
{
	public class LogTextFormatter : ILogFormatter
	{
		public string Header { get { return String.Empty; } }

		public string Footer { get { return String.Empty; } }

		public string LogRecordSeparator { get { return Environment.NewLine; } }

		public string Format(ILogRecord aLogRecord)
		{
			return Line(aLogRecord, String.Empty);
		}

		public string FormatParams(ILogRecordParams aLogRecordParams)
		{
			// Pairs are joined by single spaces, so {a=1, b=2} gives "a=1 b=2". Null Params gives
			// an empty string, yet the leading space is still added.
			string parameters = (aLogRecordParams.Params == null) ? String.Empty : String.Join(" ", aLogRecordParams.Params.Select(p => p.Key + "=" + p.Value));
			return Line(aLogRecordParams, " " + parameters);
		}

		public string FormatException(ILogRecordException aLogRecordException)
		{
			// The exception is concatenated, so its ToString text follows the message after one
			// space.
			return Line(aLogRecordException, " " + aLogRecordException.Exception);
		}

		string Line(ILogRecord aLogRecord, string aTail)
		{
			// Each property keeps its own trailing space, so properties x=1 and y=2 with message
			// hi give "time x=1 y=2 hi".
			string properties = (aLogRecord.Properties == null) ? String.Empty : String.Concat(aLogRecord.Properties.Select(p => p.Key + "=" + p.Value + " "));
			// Every record ends with LogRecordSeparator, a platform newline.
			return aLogRecord.CreatedAt + " " + properties + aLogRecord.Message + aTail + LogRecordSeparator;
		}
	}
}
