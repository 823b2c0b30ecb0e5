using System;

namespace ohLog
{
	/// <summary>
	/// Class used to create a null log appender that eats up log input
	/// </summary>
	public class LogNullAppender : LogAppender
	{
		protected override void DoWrite (string aMessage)
		{
		}

		protected override string GetLogText ()
		{
			throw new NotSupportedException ();
		}

		public LogNullAppender () : base ()
		{
		}
	}
}
