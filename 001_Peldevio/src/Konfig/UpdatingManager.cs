/*
 * The program's one "product software is updating" flag: updaters report through IUpdateListener,
 * and the close guard and settings screen read it through IUpdatingManager.
 */
using System;

namespace Peldevio.Konfig
{
    public interface IUpdatingManager
    {
        bool IsUpdating { get; }
        event EventHandler<EventArgs> EventIsUpdatingChanged;
    }

    public interface IUpdateListener
    {
        void SetUpdating(bool aUpdating);
    }

    public class UpdatingManager : IUpdatingManager, IUpdateListener
    {
        private readonly object iLock;
        private bool iUpdating;

        public UpdatingManager()
        {
            iLock = new object();
        }

        public bool IsUpdating
        {
            get
            {
                lock (iLock)
                {
                    return iUpdating;
                }
            }
        }

        public event EventHandler<EventArgs> EventIsUpdatingChanged;

        public void SetUpdating(bool aUpdating)
        {
            lock (iLock)
            {
                if (iUpdating == aUpdating)
                {
                    return;
                }
                iUpdating = aUpdating;
            }
            if (EventIsUpdatingChanged != null)
            {
                EventIsUpdatingChanged(this, EventArgs.Empty);
            }
        }
    }
}
