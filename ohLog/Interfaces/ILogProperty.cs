/*
 * Declares a mutable string key paired with an untyped value.
 */
using System;

namespace ohLog.Interfaces
{
	// Key/Value pair to add to log records as required
	public interface ILogProperty
	{
		string Key { get; set; }
		Object Value { get; set; }
	}
}
