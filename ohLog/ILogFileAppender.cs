/*
 * Declares a contract that exposes the log text and a Flush call.
 */
namespace ohLog
{
	public interface ILogFileAppender
	{
		string		LogText			{ get; }
		void		Flush();
	}
}
