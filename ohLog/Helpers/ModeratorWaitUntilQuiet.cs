/*
 * Runs an action once signals have stopped for a given quiet period: each Signal restarts the
 * wait, and Dispose cancels a pending run and waits for one already running.
 */
using System;
using System.Threading;
using ohLog.Interfaces;

namespace ohLog.Helpers.Moderator
{
	public class ModeratorWaitUntilQuiet : IModerator
	{
		readonly object iLock;
		readonly object iRunLock;
		readonly uint iTimeoutMilliseconds;
		readonly Action iAction;
		readonly Timer iTimer;
		bool iDisposed;

		public ModeratorWaitUntilQuiet(uint aTimeoutMilliseconds, Action aAction)
		{
			iLock = new object();
			iRunLock = new object();
			iTimeoutMilliseconds = aTimeoutMilliseconds;
			iAction = aAction;
			iTimer = new Timer(Elapsed, null, Timeout.Infinite, Timeout.Infinite);
		}

		public void Signal()
		{
			lock (iLock)
			{
				if (!iDisposed)
					iTimer.Change(iTimeoutMilliseconds, Timeout.Infinite);
			}
		}

		void Elapsed(object aState)
		{
			lock (iRunLock)
			{
				lock (iLock)
				{
					if (iDisposed)
						return;
				}
				iAction();
			}
		}

		public void Dispose()
		{
			lock (iLock)
			{
				iDisposed = true;
				iTimer.Dispose();
			}
			lock (iRunLock)
			{
			}
		}
	}
}
