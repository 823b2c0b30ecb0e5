/*
 * Routes a device to one of three callbacks according to its kind. Overload resolution on the
 * device's interface type picks the matching explicit IExaktDeviceVisitor method, and each method
 * calls the delegate supplied for that kind. These methods can only be reached through the
 * interface, not through the class.
 */
using System;

namespace
Peldevio.Konfig
{
    public class
    ExaktDeviceVisitor
        : IExaktDeviceVisitor
    {
        /// <summary>
        /// Each action is called only for its own device kind and is kept for the visitor's
        /// lifetime.
        /// </summary>
        private Action<IExaktDeviceSinkExternal>  iActionSinkExternal;
        private Action<IExaktDeviceSinkInternal>  iActionSinkInternal;
        private Action<IExaktDeviceSource>        iActionSource;

        public
        ExaktDeviceVisitor(
            Action<IExaktDeviceSinkExternal> aActionSinkExternal,
            Action<IExaktDeviceSinkInternal> aActionSinkInternal,
            Action<IExaktDeviceSource> aActionSource
            )
        {
            iActionSinkExternal = aActionSinkExternal;
            iActionSinkInternal = aActionSinkInternal;
            iActionSource       = aActionSource;
        }

        void
        IExaktDeviceVisitor.
        Visit(
            IExaktDeviceSinkExternal aDevice
            )
        {
            // The device is passed to the action unchanged, and whatever the action throws reaches
            // the caller.
            iActionSinkExternal(aDevice);
        }

        void
        IExaktDeviceVisitor.
        Visit(
            IExaktDeviceSinkInternal aDevice
            )
        {
            iActionSinkInternal(aDevice);
        }

        void
        IExaktDeviceVisitor.
        Visit(
            IExaktDeviceSource aDevice
            )
        {
            iActionSource(aDevice);
        }
    }
}
