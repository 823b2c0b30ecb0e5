/*
 * Writes to a log through a prepender (usually an AppenderHandler holding the appenders); With
 * gives a log whose records carry one more property.
 */
using System;
using System.Linq;
using ohLog.Interfaces;
using ohLog.Prependers;
using ohLog.Records;

namespace ohLog
{
	public class Log : ILog
	{
		readonly ILogPrepender iLogPrepender;

		public Log(ILogPrepender aLogPrepender)
		{
			iLogPrepender = aLogPrepender;
		}

		public void Write(String aValue)
		{
			iLogPrepender.Write(aValue, Enumerable.Empty<LogProperty>());
		}

		public void Write(String aValue, Exception aException)
		{
			iLogPrepender.Write(aValue, aException, Enumerable.Empty<LogProperty>());
		}

		public ILog With(string aKey, Object aValue)
		{
			return new Log(new LogPropertyPrepender(iLogPrepender, aKey, aValue));
		}

		public ILogPrepender LogPrepender
		{
			get { return iLogPrepender; }
		}
	}
}
