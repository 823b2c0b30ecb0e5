/*
 * Holds a text writer over a stream for file appenders and decides when it is flushed. With a
 * nonzero timeout, Flush only signals a moderator that later calls FlushTextWriter; with zero it
 * flushes at once. Dispose stops the moderator, flushes, marks the appender disposed, then
 * releases writer and stream.
 */
using System;
using System.IO;

using ohLog.Interfaces;


namespace ohLog
{
	/// <summary>
	/// Base Class for a Log File Appender
	/// </summary>
	public abstract class LogFileAppender : LogAppender, ILogFileAppender
	{
		/// <summary>
		/// Static, so one lock serializes flushes and disposal across every instance of every file
		/// appender type.
		/// </summary>
		protected static object iLock = new object();

		protected Stream iStream;
		protected TextWriter iTextWriter;

		readonly Interfaces.IModerator iFlushModerator;

		internal event EventHandler<EventArgs> EventFlushed;

		public LogFileAppender (uint aFlushThrottledTimeout)
		{
			if (aFlushThrottledTimeout > 0)
				iFlushModerator = new Helpers.Moderator.ModeratorWaitUntilQuiet (aFlushThrottledTimeout, FlushTextWriter);
		}

		internal void DisposeTextWriter()
		{
			lock (iLock) {
				try {
					// The writer is disposed before the stream it wraps, and IO errors are
					// swallowed.
					if (iTextWriter != null) {
						iTextWriter.Dispose ();
						iTextWriter = null;
					}
					if (iStream != null) {
						iStream.Dispose ();
						iStream = null;
					}
				} catch (IOException) { }
			}
		}

		public override void Dispose ()
		{
			lock (iLock)
			{
				if (iIsDisposed)
					return;

				if (iFlushModerator != null)
					iFlushModerator.Dispose ();

				FlushTextWriter ();

				base.Dispose ();

				DisposeTextWriter ();
			}
		}

		public void Flush()
		{
			if (iIsDisposed)
				throw new ObjectDisposedException("LogFileAppender");

			lock (iLock)
			{
				if (iFlushModerator != null)
					iFlushModerator.Signal ();
				else
					FlushTextWriter ();
			}
		}

		private void FlushTextWriter ()
		{
			lock (iLock)
			{
				if (iTextWriter != null)
				{
					try {
						// Subscribers are notified before the flush, not after.
						if (EventFlushed != null)
							EventFlushed (this, EventArgs.Empty);

						iTextWriter.Flush ();
					}
					catch( IOException ) { }
				}
			}
		}
	}
}
