using System;
using System.Linq;
using System.Collections.Generic;

using ohLog.Interfaces;


namespace ohLog
{
	/// <summary>
	/// Base definition of a log appender
	/// </summary>
	public abstract class LogAppender : ILogAppender, IDisposable
	{
		ILogFormatter iLogFormatter;

		protected bool iIsDisposed;
		protected uint iLogEntryCount;

		public LogAppender()
		{
			iLogFormatter = new LogTextFormatter ();
		}

		protected abstract void DoWrite(string aMessage);
		protected abstract string GetLogText();

		/// <summary>
		/// Write the specified aMessage to the log
		/// </summary>
		/// <param name="aMessage"></param>
		public void Write(string aMessage)
		{
			Write(aMessage, Enumerable.Empty<Records.LogProperty>());
		}

		/// <summary>
		/// Write the specified aMessage and aParams to the log
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aParams"></param>
		public void Write(string aMessage, IDictionary<string, object> aParams)
		{
			Write(aMessage, aParams, Enumerable.Empty<Records.LogProperty>());
		}

		/// <summary>
		/// Write the specified aMessage and aException to the log
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aException"></param>
		public void Write(string aMessage, Exception aException)
		{
			Write(aMessage, aException, Enumerable.Empty<Records.LogProperty>());
		}

		/// <summary>
		/// Write the specified aFormat and aParams to the log
		/// </summary>
		/// <param name="aFormat"></param>
		/// <param name="aArg"></param>
		public void Write(string aFormat, params object[] aArg)
		{
			Write(aFormat, Enumerable.Empty<Records.LogProperty>(), aArg);
		}

		/// <summary>
		/// Write the specified aMessage to the log
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aProperties"></param>
		public void Write(string aMessage, IEnumerable<Records.LogProperty> aProperties)
		{
			if (iIsDisposed)
				throw new ObjectDisposedException("LogAppender");

			string message = aMessage;
			if (iLogFormatter != null)
				message = iLogFormatter.Format(new Records.LogRecord(aMessage, aProperties));

			iLogEntryCount++;

			DoWrite(message);
		}

		/// <summary>
		/// Write the specified aFormat and aParams to the log
		/// </summary>
		/// <param name="aFormat"></param>
		/// <param name="aProperties"></param>
		/// <param name="aArg"></param>
		public void Write(string aFormat, IEnumerable<Records.LogProperty> aProperties, params object[] aArg)
		{
			if (iIsDisposed)
				throw new ObjectDisposedException("LogAppender");

			string message = String.Format (aFormat, aArg);
			if (iLogFormatter != null)
				message = iLogFormatter.Format(new Records.LogRecord(message, aProperties));

			iLogEntryCount++;

			DoWrite(message);
		}

		/// <summary>
		/// Write the specified aMessage and aParams to the log
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aParams"></param>
		/// <param name="aProperties"></param>
		public void Write(string aMessage, IDictionary<string, object> aParams, IEnumerable<Records.LogProperty> aProperties)
		{
			if (iIsDisposed)
				throw new ObjectDisposedException("LogAppender");

			string message = aMessage;
			if (iLogFormatter != null)
				message = iLogFormatter.FormatParams(new Records.LogRecordParams(aMessage, aParams, aProperties));

			iLogEntryCount++;

			DoWrite(message);
		}

		/// <summary>
		/// Write the specified aMessage and aException to the log
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aException"></param>
		/// <param name="aProperties"></param>
		public void Write(string aMessage, Exception aException, IEnumerable<Records.LogProperty> aProperties)
		{
			if (iIsDisposed)
				throw new ObjectDisposedException("LogAppender");

			string message = aException.Message;
			if (iLogFormatter != null)
				message = iLogFormatter.FormatException(new Records.LogRecordException(aMessage, aException, aProperties));

			iLogEntryCount++;

			DoWrite(message);
		}

		public ILogFormatter Format
		{
			get
			{
				if (iIsDisposed)
					throw new ObjectDisposedException("LogAppender");

				return iLogFormatter;
			}
			set
			{
				if (iIsDisposed)
					throw new ObjectDisposedException("LogAppender");

				iLogFormatter = value;
			}
		}

		public string LogText
		{
			get
			{
				if (iIsDisposed)
					throw new ObjectDisposedException("LogAppender");

				if (iLogFormatter != null)
					return iLogFormatter.Header + GetLogText ().TrimEnd (iLogFormatter.LogRecordSeparator.ToCharArray()) + iLogFormatter.Footer;

				return GetLogText();
			}
		}

		public uint LogEntryCount
		{
			get
			{
				return iLogEntryCount;
			}
		}

		/// <summary>
		/// Releases all resources used by this <see cref="ohLog.LogAppender"/> object.
		/// </summary>
		public virtual void Dispose()
		{
			// A second Dispose, as a using block after an explicit one, does nothing.
			if (iIsDisposed)
				return;

			iIsDisposed = true;
		}
	}
}
