/*
 * The program's "product software is updating" flag: updaters report through IUpdateListener, and
 * the close guard and settings screen read it through IUpdatingManager. It stays set while any
 * SetUpdating(true) is not yet matched by a SetUpdating(false).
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
        private uint iUpdating;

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
                    return iUpdating > 0;
                }
            }
        }

        public event EventHandler<EventArgs> EventIsUpdatingChanged;

        public void SetUpdating(bool aUpdating)
        {
            lock (iLock)
            {
                iUpdating = aUpdating ? iUpdating + 1 : iUpdating - 1;
                if (iUpdating > (aUpdating ? 1u : 0u))
                {
                    return;
                }
            }
            if (EventIsUpdatingChanged != null)
            {
                EventIsUpdatingChanged(this, EventArgs.Empty);
            }
        }
    }
}
