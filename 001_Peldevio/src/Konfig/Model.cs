/*
 * The composition of the program: everything the screens share is created here, once, on the
 * application's invoker (the WPF dispatcher, or InvokerNonMainThread in tests).
 */
using System;

namespace Peldevio.Konfig
{
    public class Model : IDisposable
    {
        public static Model Instance { get; private set; }

        public Model(AppKonfig aApp, IInvoker aInvoker)
        {
            Instance = this;
            Invoker = aInvoker;
            Preferences = aApp.Preferences;
            CloseRequester = new CloseRequester();
            UpdatingManager = new UpdatingManager();
        }

        public IInvoker Invoker { get; private set; }
        public Preferences Preferences { get; private set; }
        public CloseRequester CloseRequester { get; private set; }
        public UpdatingManager UpdatingManager { get; private set; }

        public void Dispose()
        {
            Instance = null;
        }
    }
}
