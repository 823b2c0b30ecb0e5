using System;
using System.Collections.Generic;

using ohLog.Interfaces;


namespace ohLog
{
	/// <summary>
	/// Class that allows one to write to log via all the log appenders that were added to it
	/// </summary>
	public class AppenderHandler : ILogPrepender
	{
		const string kLogErrorMessageFormat = "Log Error: {0}";

		readonly object iLock;
		readonly List<ILogAppender> iAppenderList;

		public AppenderHandler()
		{
			iLock = new object();
			iAppenderList = new List<ILogAppender>();
		}

		#region ILogPrepender implementation

		/// <summary>
		/// ILogPrepender implementation
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aProperties"></param>
		public void Write(string aMessage, IEnumerable<Records.LogProperty> aProperties)
		{
			lock (iLock)
			{
				foreach (LogAppender appender in iAppenderList)
				{
					try
					{
						lock (iLock)
						{
							appender.Write(aMessage, aProperties);
						}
					}
					catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// ILogPrepender implementation
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aProperties"></param>
		/// <param name="aArgs"></param>
		public void Write(string aMessage, IEnumerable<Records.LogProperty> aProperties, params object[] aArgs)
		{
			lock (iLock)
			{
				foreach (LogAppender appender in iAppenderList)
				{
					try
					{
						lock (iLock)
						{
							appender.Write(aMessage, aProperties, aArgs);
						}
					}
					catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// ILogPrepender implementation
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aParams"></param>
		/// <param name="aProperties"></param>
		public void Write(string aMessage, IDictionary<string, object> aParams, IEnumerable<Records.LogProperty> aProperties)
		{
			lock (iLock)
			{
				foreach (LogAppender appender in iAppenderList)
				{
					try
					{
						lock (iLock)
						{
							appender.Write(aMessage, aParams, aProperties);
						}
					}
					catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// ILogPrepender implementation
		/// </summary>
		/// <param name="aMessage"></param>
		/// <param name="aException"></param>
		/// <param name="aProperties"></param>
		public void Write(string aMessage, Exception aException, IEnumerable<Records.LogProperty> aProperties)
		{
			lock (iLock)
			{
				foreach (LogAppender appender in iAppenderList)
				{
					try
					{
						lock (iLock)
						{
							appender.Write(aMessage, aException, aProperties);
						}
					}
					catch (Exception) { }
				}
			}
		}

		#endregion

		/// <summary>
		/// Add the specified log appender.
		/// </summary>
		/// <param name="aAppender">A appender.</param>
		public void Add (ILogAppender aAppender)
		{
			lock (iLock)
			{
				iAppenderList.Add (aAppender);
			}
		}

		/// <summary>
		/// Remove the specified log appender.
		/// </summary>
		/// <param name="aAppender">A appender.</param>
		public void Remove (ILogAppender aAppender)
		{
			lock (iLock)
			{
				iAppenderList.Remove (aAppender);
			}
		}
	}
}
