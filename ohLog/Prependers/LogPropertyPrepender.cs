/*
 * Wraps another ILogPrepender so that every Write overload passes its arguments on unchanged,
 * except that one fixed key/value property is placed in front of the caller's properties. The
 * inner prepender is given at construction and receives every call, so prependers can be nested to
 * stack several properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ohLog.Interfaces;
using ohLog.Records;

namespace ohLog.Prependers
{
	// adds a property with a key and value to each Write record
	public class LogPropertyPrepender : ILogPrepender
	{
		private readonly ILogPrepender	iLogPrepender;
		private readonly string			iKey;
		private readonly Object			iValue;

		// Constructors
		public LogPropertyPrepender(ILogPrepender aLogPrepender, string aKey, Object aValue)
		{
			iLogPrepender = aLogPrepender;
			iKey = aKey;
			iValue = aValue;
		}

		private IEnumerable<LogProperty> Get()
		{
			yield return new LogProperty{Key = iKey, Value = iValue};
		}

		// Implements ILogPrepender.
		public void Write(string aMessage, IEnumerable<LogProperty> aProperties)
		{
			// Get() is lazy, so a new LogProperty is built each time the sequence is enumerated.
			// If an outer prepender adds user=bob around an inner one that adds req=7, the inner
			// one's target receives req, then user, then the caller's properties.
			iLogPrepender.Write(aMessage, Get().Concat(aProperties));
		}

		// Implements ILogPrepender.
		public void Write(string aFormat, IEnumerable<LogProperty> aProperties, params object[] aArgs)
		{
			iLogPrepender.Write(aFormat, Get().Concat(aProperties), aArgs);
		}

		// Implements ILogPrepender.
		public void Write(string aMessage, IDictionary<string, object> aParams, IEnumerable<LogProperty> aProperties)
		{
			iLogPrepender.Write(aMessage, aParams, Get().Concat(aProperties));
		}

		// Implements ILogPrepender.
		public void Write(string aMessage, Exception aException, IEnumerable<LogProperty> aProperties)
		{
			iLogPrepender.Write(aMessage, aException, Get().Concat(aProperties));
		}
	}
}
