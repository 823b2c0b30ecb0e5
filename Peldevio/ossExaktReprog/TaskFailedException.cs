/*
 * Parameterless exception type that carries no message or inner exception.
 */
using System;

namespace Peldevio.ossExaktReprog
{
    public class TaskFailedException : Exception
    {
        public TaskFailedException()
        {
        }
    }
}
