/*
 * Mirrors a player's Product service state in local fields and raises one event per property when
 * it changes: attributes, room, name, image URI, model name and standby. The constructor registers
 * a change callback for each property and subscribes. It reports readiness through aReadyOk when
 * the initial event arrives, or through aReadyError if setup throws. Every change callback hands
 * its work to ProxyHelper.InvokeOnThread, where it rereads the property under iLock, does nothing
 * once disposed, and raises the event after leaving the lock. SetStandby is the only action, and
 * it is sent asynchronously.
 */
using System;
using CyreTro.Net.Core;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class ProxyProduct : Proxy<ICpProxyAvCyretroOrgProduct1>
    {
        private String iAttributes;
        private String iProductRoom;
        private String iProductName;
        private String iProductImageUri;
        private String iModelName;
        private Boolean iStandby;

        public ProxyProduct(ICpProxyAvCyretroOrgProduct1 aProxy, Action<ProxyProduct> aReadyOk, Action<ProxyProduct> aReadyError)
            : base(aProxy)
        {
            try
            {
                // Fields start as empty strings and false, so the getters return defined values
                // before the first events deliver real ones.
                iAttributes = String.Empty;
                iProductRoom = String.Empty;
                iProductName = String.Empty;
                iProductImageUri = String.Empty;
                iModelName = String.Empty;
                iStandby = false;

                // All callbacks are set before Subscribe, so they are in place when the first
                // events arrive.
                iProxy.SetPropertyInitialEvent(() =>
                {
                    ProxyHelper.InvokeOnThread(() =>
                    {
                        aReadyOk(this);
                    });
                });

                iProxy.SetPropertyAttributesChanged(AttributesChanged);
                iProxy.SetPropertyProductRoomChanged(ProductRoomChanged);
                iProxy.SetPropertyProductNameChanged(ProductNameChanged);
                iProxy.SetPropertyProductImageUriChanged(ProductImageUriChanged);
                iProxy.SetPropertyModelNameChanged(ModelNameChanged);
                iProxy.SetPropertyStandbyChanged(StandbyChanged);
                iProxy.Subscribe();
            }
            catch (Exception)
            {
                // Any exception during setup is reported through aReadyError instead of escaping
                // the constructor.
                ProxyHelper.InvokeOnThread(() =>
                {
                    aReadyError(this);
                });
            }
        }

        /// <summary>
        /// The getters read fields without taking iLock and return whatever the last change
        /// callback stored.
        /// </summary>
        public String Attributes
        {
            get
            {
                return iAttributes;
            }
        }

        public String ProductRoom
        {
            get
            {
                return iProductRoom;
            }
        }

        public String ProductName
        {
            get
            {
                return iProductName;
            }
        }

        public String ProductImageUri
        {
            get
            {
                return iProductImageUri;
            }
        }

        public String ModelName
        {
            get
            {
                return iModelName;
            }
        }

        public Boolean Standby
        {
            get
            {
                return iStandby;
            }
        }

        public void SetStandby(Boolean aStandby, Action<ProxyProduct> aOk, Action<ProxyProduct> aError)
        {
            // Passes ProxyHelper.AsyncInvoke four things: the begin call, which takes the
            // completion callback; the end call, which takes the async handle; and the two outcome
            // callbacks, each of which receives this proxy.
            ProxyHelper.AsyncInvoke(
                    (CpProxy.CallbackAsyncComplete c) => iProxy.BeginSetStandby(aStandby, c),
                    (IntPtr h) => iProxy.EndSetStandby(h),
                    () => aOk(this),
                    () => aError(this));
        }

        /// <summary>
        /// Each event is raised after its field is updated and carries EventArgs.Empty, so handlers
        /// read the matching property to get the new value.
        /// </summary>
        public event EventHandler EventAttributesChanged;
        public event EventHandler EventProductRoomChanged;
        public event EventHandler EventProductNameChanged;
        public event EventHandler EventProductImageUriChanged;
        public event EventHandler EventModelNameChanged;
        public event EventHandler EventStandbyChanged;

        private void AttributesChanged()
        {
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    // Once disposed, the proxy is not queried and no event is raised. IsDisposed
                    // takes iLock again, which Monitor allows on the thread that already holds it.
                    if (IsDisposed)
                    {
                        return;
                    }

                    iAttributes = iProxy.PropertyAttributes();
                }

                // Copying the delegate first means a handler removed on another thread between the
                // null check and the call cannot cause a null reference.
                var ev = EventAttributesChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void ProductRoomChanged()
        {
            // Same pattern as AttributesChanged, for the room.
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    iProductRoom = iProxy.PropertyProductRoom();
                }

                var ev = EventProductRoomChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void ProductNameChanged()
        {
            // Same pattern, for the product name.
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    iProductName = iProxy.PropertyProductName();
                }

                var ev = EventProductNameChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void ProductImageUriChanged()
        {
            // Same pattern, for the image URI.
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    iProductImageUri = iProxy.PropertyProductImageUri();
                }

                var ev = EventProductImageUriChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void ModelNameChanged()
        {
            // Same pattern, for the model name.
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    iModelName = iProxy.PropertyModelName();
                }

                var ev = EventModelNameChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void StandbyChanged()
        {
            // Same pattern, for standby; iStandby stays false until the first event.
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    iStandby = iProxy.PropertyStandby();
                }

                var ev = EventStandbyChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }
    }
}
