/*
 * A disposable unit of work that reports its progress through a console when run.
 */
using System;

namespace Peldevio.ossExaktReprog
{
    public interface ITask : IDisposable
    {
        void Run(IConsole aConsole);
    }
}
