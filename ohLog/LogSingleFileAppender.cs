using System;
using System.IO;
using CyreTro.Xen;
using System.Threading.Tasks;

using CyreTro.Xen.Storage;


namespace ohLog
{
	/// <summary>
	/// Base class for file appenders that log a single log file for the lifetime of a log
	/// </summary>
	public class LogSingleFileAppender : LogFileAppender
	{
		IFile iFile;

		/// <summary>
		/// Initializes a new instance of the <see cref="ohLog.LogSingleFileAppender"/> class.
		/// </summary>
		/// <param name="aFolderName">Name of the folder</param>
		/// <param name="aFilename">the name of the file to log to</param>
		/// <param name="aFlushMaxRateTimeout">Maximum rate at which the appender will try to flush the file in the file system
		/// </param>
		public LogSingleFileAppender (string aFolderName, string aFilename, uint aFlushMaxRateTimeout) : base(aFlushMaxRateTimeout)
		{
			try
			{
				iFile = Task.Run (() => { return CreateLogFile (aFolderName, aFilename); }).Result;
				iStream = Task.Run (() => { return iFile.OpenAsync (EFileAccessMode.ReadWrite); }).Result;
				iTextWriter = new StreamWriter (iStream);
			}
			catch (AggregateException cException)
			{
				cException.Handle (e => true);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ohLog.LogSingleFileAppender"/> class.
		/// </summary>
		/// <param name="aFolderName">Name of the folder.</param>
		/// <param name="aFilename">the name of the file to log to</param>
		public LogSingleFileAppender (string aFolderName, string aFilename) : this (aFolderName, aFilename, 0)
		{
		}

		/// <summary>
		/// Implementaion of abstract member
		/// </summary>
		/// <param name="aMessage"></param>
		protected override void DoWrite (string aMessage)
		{
			lock (iLock)
			{
				if (iTextWriter != null)
				{
					try
					{
						iTextWriter.Write (aMessage);
						Flush ();
					}
					catch( IOException ) { }
				}
			}
		}

		/// <summary>
		/// Implementaion of abstract member
		/// </summary>
		protected override string GetLogText ()
		{
			lock (iLock)
			{
				try
				{
					if (iTextWriter != null)
					{
						iTextWriter.Flush ();
						iTextWriter.Dispose ();
						iTextWriter = null;
					}

					if (iStream != null)
					{
						iStream.Dispose ();
						iStream = null;
					}

					return Task.Run (() => { return iFile.ReadAllTextAsync(); }).Result;
				}
				catch (AggregateException cException)
				{
					cException.Handle (e => true);
				}
				catch (IOException) { }
				finally
				{
					try
					{
						iStream = Task.Run (() => { return iFile.OpenAsync (EFileAccessMode.ReadWrite); }).Result;
						iStream.Seek (0, SeekOrigin.End);
						iTextWriter = new StreamWriter (iStream);
					}
					catch (AggregateException cException)
					{
						cException.Handle (e => true);
					}
					catch (IOException) { }
				}

				return String.Empty;
			}
		}

		/// <summary>
		/// Creates a log file with the given name in the specified folder.
		/// </summary>
		/// <returns>A Task containing an IFile object with aFilename as its name.</returns>
		/// <param name="aFolderName">Name of the folder.</param>
		/// <param name="aFilename">the name of the log file to create</param>
		async Task<IFile> CreateLogFile (string aFolderName, string aFilename)
		{
			IFolder folder = null;
			folder = await (new FileSystem ()).CreateLocalApplicationStorage();
			if (!String.IsNullOrEmpty (aFolderName))
			{
				var folderStruc = aFolderName.Split (PCLPath.DirectorySeparatorChar);
				foreach (string folderName in folderStruc)
					folder = await folder.CreateFolderAsync (folderName, EFileSystemCollisionOption.OpenIfExists);
			}

			return await folder.CreateFileAsync (aFilename, EFileSystemCollisionOption.ReplaceExisting);
		}
	}
}
