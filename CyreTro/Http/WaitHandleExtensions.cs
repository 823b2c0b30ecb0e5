using System;
using System.Threading;

namespace CyreTro.Http
{
    static class WaitHandleExtensions
    {
        /// <summary>
        /// Wait for aHandle to be signalled; throw OperationCanceledException if aCancellationToken is cancelled first.
        /// </summary>
        public static void Wait(this WaitHandle aHandle, CancellationToken aCancellationToken)
        {
            int index = WaitHandle.WaitAny(new WaitHandle[] { aHandle, aCancellationToken.WaitHandle });
            if (index != 0)
            {
                throw new OperationCanceledException(aCancellationToken);
            }
        }
    }
}
