/*
 * A mutable key/value pair carried in a record's Properties, with no checks on either member.
 */
using System;
using ohLog.Interfaces;

namespace ohLog.Records
{
	// Key/Value pair to add to log records as required
	public class LogProperty : ILogProperty
	{
		private string	iKey;
		private Object	iValue;

		public string	Key { get{ return iKey; } set{ iKey = value; } }

		public Object	Value { get{ return iValue; } set{ iValue = value; } }
	}
}
