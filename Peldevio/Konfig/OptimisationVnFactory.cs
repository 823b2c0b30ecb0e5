/*
 * Provides the shared loading logic for versioned optimisation records, where each factory knows
 * its own version and the factory one version below. XML at an older version is loaded by the
 * lower factory and upgraded one step by Migrate, so a file several versions old passes through
 * every migration in order.
 */
using System;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class OptimisationXmlException : Exception
    {
        public OptimisationXmlException(string aMsg)
            : base(aMsg)
        {}
    }
    
    /// <summary>
    /// T is the record this factory produces and U the record from the previous factory, which
    /// Migrate converts.
    /// </summary>
    public abstract class OptimisationVnFactory<T,U> : IOptimisationFactory<T>
    {
        private uint iVersion;
        IOptimisationFactory<U> iFactoryPrev;
        
        protected OptimisationVnFactory(uint aVersion, IOptimisationFactory<U> aFactoryPrev)
        {
            iVersion = aVersion;
            iFactoryPrev = aFactoryPrev;
        }
        
        #region IOptimisationFactory implementation
        
        public uint Version
        {
            get {
                return iVersion;
            }
        }
        
        /// <summary>
        /// Version 0 data is built at the bottom of the chain and then migrated up through every
        /// level.
        /// </summary>
        public T CreateFromV0(string aDeviceIdLeft, string aDeviceIdRight, string aOptimisationV0XmlLeft, string aOptimisationV0XmlRight)
        {
            var optPrev = iFactoryPrev.CreateFromV0(aDeviceIdLeft, aDeviceIdRight, aOptimisationV0XmlLeft, aOptimisationV0XmlRight);
            return Migrate(optPrev);
        }
        
        public T Create(string aOptimisationXml)
        {
            // Version 0 XML is not handled here; the assertion requires a non-zero version.
            uint version = Versioned<Optimisation>.ReadVersion (aOptimisationXml);
            Assert.Check(version != 0);
            
            if (version > Version)
            {
                throw new OptimisationXmlException("This optimisation file was created with a later version of Konfig and cannot be loaded");
            }
            
            if (version == Version)
            {
                return Serialiser.Deserialise<T>(aOptimisationXml);
            }
            
            // Recursion: e.g. the v3 factory given v1 XML asks the v2 factory, which asks the v1
            // factory; the result is then migrated v1 to v2 and v2 to v3 as the calls return.
            var optPrev = iFactoryPrev.Create(aOptimisationXml);
            return Migrate(optPrev);
        }

        #endregion

        protected abstract T Migrate(U aOptimisationPrev);
    }
}
