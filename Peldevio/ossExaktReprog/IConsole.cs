/*
 * A line-based text output that tasks write their progress messages to.
 */
using System;

namespace Peldevio.ossExaktReprog
{
    public interface IConsole
    {
        void WriteLine(String aText);
    }
}
