/*
 * Runs an action once a fixed number of Release calls have been made from any threads; the
 * decrement is locked but the action runs outside the lock.
 */
using System;

namespace Peldevio.Konfig
{
    public class CountdownNotifier
    {
        private object iLock;
        private uint iCount;
        Action iAction;

        public CountdownNotifier(uint aCount, Action aAction)
        {
            iLock = new object();
            iCount = aCount;
            iAction = aAction;
        }

        public void Release()
        {
            bool fire = false;

            lock (iLock)
            {
                iCount--;
                fire = iCount == 0;
            }

            if (fire)
                iAction();
        }
    }

}
