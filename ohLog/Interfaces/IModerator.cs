/*
 * Declares a disposable object with a single Signal method.
 */
using System;

namespace ohLog.Interfaces
{
	public interface IModerator : IDisposable
	{
		void Signal();
	}
}
