/*
 * Loads a compiler assembly, from a file path or from raw bytes, into a separate application
 * domain and reaches it through a proxy object created inside that domain. Because the assembly
 * lives in that domain, Dispose can drop it by unloading the domain. The version the assembly
 * reports decides which of three versioned facades can be obtained, and asking for any other
 * facade throws. Each facade turns its arguments into plain arrays and forwards them to the proxy.
 * For every call, the proxy creates a fresh engine object by reflection and invokes the method by
 * name. All calls belong between construction and Dispose, which clears the proxy reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;

namespace Peldevio.ossExaktReprog
{
    public class Compiler : IDisposable
    {
        public Compiler(string aPath)
            : this(p => p.Load(aPath))
        {
        }
        
        public Compiler(byte[] aAssembly)
            : this(p => p.Load(aAssembly))
        {
        }

        /// <summary>
        /// Both public constructors funnel through here. The new domain gets a copy of the current
        /// domain's setup information, then the proxy is built inside it and the supplied load step
        /// runs on that proxy.
        /// </summary>
        private Compiler(Action<Proxy> aLoad)
        {
            iAppDomain = AppDomain.CreateDomain("exaktcompiler", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Because Proxy derives from MarshalByRefObject, this returns a remoting reference
                // rather than a local object. Every later proxy call crosses into the compiler
                // domain, and its arguments and results are marshalled across.
                iProxy = (Proxy)iAppDomain.CreateInstanceAndUnwrap(typeof(Proxy).Assembly.FullName, typeof(Proxy).FullName);
                aLoad(iProxy);
            }
            catch (Exception)
            {
                // The caller gets no object to dispose, so the domain is unloaded here.
                AppDomain.Unload(iAppDomain);
                throw;
            }
        }

        /// <summary>
        /// Unloading the domain discards the loaded compiler assembly and the real proxy object
        /// together. Facades handed out earlier keep their own reference to that proxy, whose
        /// domain no longer exists after this.
        /// </summary>
        public void Dispose()
        {
            AppDomain.Unload(iAppDomain);
            iAppDomain = null;
            iProxy = null;
        }

        /// <summary>
        /// Each read crosses into the compiler domain, where the proxy builds a new engine object
        /// just to answer.
        /// </summary>
        public UInt32 Version { get { return iProxy.Version; } }

        /// <summary>
        /// Only a version of exactly 1 yields this facade. That includes an engine with no Version
        /// property, which the proxy reports as 1. Any other version throws, so callers should
        /// check Version first and pick the matching facade.
        /// </summary>
        public ICompilerV1 CompilerV1()
        {
            if (Version != 1)
            {
                throw new InvalidOperationException();
            }
            return new CompilerV1Impl(iProxy);
        }

        /// <summary>
        /// Same gate as CompilerV1 but for version 2. The v2 facade takes a ConfigurationV2 object
        /// where v1 took a build-artifacts XML string.
        /// </summary>
        public ICompilerV2 CompilerV2()
        {
            if (Version != 2)
            {
                throw new InvalidOperationException();
            }
            return new CompilerV2Impl(iProxy);
        }

        /// <summary>
        /// Same gate for version 3, whose facade takes a ConfigurationV3 object.
        /// </summary>
        public ICompilerV3 CompilerV3()
        {
            if (Version != 3)
            {
                throw new InvalidOperationException();
            }
            return new CompilerV3Impl(iProxy);
        }

        class CompilerV1Impl : ICompilerV1
        {
            public CompilerV1Impl(Proxy aProxy)
            {
                iProxy = aProxy;
            }

            public byte[] CompileSpeakerDesign(string aFirmwareXml, string aSpeakerDesignXml, IEnumerable<IMeasurementXml> aMeasurements, string aBuildArtifactsXml)
            {
                // A null measurement sequence becomes null for both arrays. Otherwise the sequence
                // is enumerated twice, and the two arrays line up by index: element i of each
                // comes from the i-th measurement.
                var mxs = aMeasurements != null ? aMeasurements.Select(m => m.Xml).ToArray() : null;
                var mxrs = aMeasurements != null ? aMeasurements.Select(m => m.RootPath).ToArray() : null;
                return iProxy.CompileSpeakerDesignV1(aFirmwareXml, aSpeakerDesignXml, mxs, mxrs, aBuildArtifactsXml);
            }

            public byte[] CompileFlatEq(string aFirmwareXml)
            {
                return iProxy.CompileFlatEq(aFirmwareXml);
            }

            public byte[] CompileEq(IEnumerable<string> aEqInputs, string aFirmwareXml, string aSpeakerDesignXml, string aOptimisationXml, string aConfigurationXml)
            {
                // ToArray materialises the inputs as an array, the parameter type the proxy method
                // declares.
                return iProxy.CompileEq(aEqInputs.ToArray(), aFirmwareXml, aSpeakerDesignXml, aOptimisationXml, aConfigurationXml);
            }

            private Proxy iProxy;
        }

        class CompilerV2Impl : ICompilerV2
        {
            public CompilerV2Impl(Proxy aProxy)
            {
                iProxy = aProxy;
            }

            public byte[] CompileSpeakerDesign(string aFirmwareXml, string aSpeakerDesignXml, IEnumerable<IMeasurementXml> aMeasurements, ConfigurationV2 aConfiguration)
            {
                // Same flattening as the v1 facade. The configuration object is handed through
                // unchanged.
                var mxs = aMeasurements != null ? aMeasurements.Select(m => m.Xml).ToArray() : null;
                var mxrs = aMeasurements != null ? aMeasurements.Select(m => m.RootPath).ToArray() : null;
                return iProxy.CompileSpeakerDesignV2(aFirmwareXml, aSpeakerDesignXml, mxs, mxrs, aConfiguration);
            }

            public byte[] CompileFlatEq(string aFirmwareXml)
            {
                return iProxy.CompileFlatEq(aFirmwareXml);
            }

            public byte[] CompileEq(IEnumerable<string> aEqInputs, string aFirmwareXml, string aSpeakerDesignXml, string aOptimisationXml, string aConfigurationXml)
            {
                return iProxy.CompileEq(aEqInputs.ToArray(), aFirmwareXml, aSpeakerDesignXml, aOptimisationXml, aConfigurationXml);
            }

            private Proxy iProxy;
        }

        class CompilerV3Impl : ICompilerV3
        {
            public CompilerV3Impl(Proxy aProxy)
            {
                iProxy = aProxy;
            }

            public byte[] CompileSpeakerDesign(string aFirmwareXml, string aSpeakerDesignXml, IEnumerable<IMeasurementXml> aMeasurements, ConfigurationV3 aConfiguration)
            {
                // Same flattening as the other facades, with a ConfigurationV3 as the last
                // argument.
                var mxs = aMeasurements != null ? aMeasurements.Select(m => m.Xml).ToArray() : null;
                var mxrs = aMeasurements != null ? aMeasurements.Select(m => m.RootPath).ToArray() : null;
                return iProxy.CompileSpeakerDesignV3(aFirmwareXml, aSpeakerDesignXml, mxs, mxrs, aConfiguration);
            }

            public byte[] CompileFlatEq(string aFirmwareXml)
            {
                return iProxy.CompileFlatEq(aFirmwareXml);
            }

            public byte[] CompileEq(IEnumerable<string> aEqInputs, string aFirmwareXml, string aSpeakerDesignXml, string aOptimisationXml, string aConfigurationXml)
            {
                return iProxy.CompileEq(aEqInputs.ToArray(), aFirmwareXml, aSpeakerDesignXml, aOptimisationXml, aConfigurationXml);
            }

            private Proxy iProxy;
        }

        /// <summary>
        /// Runs inside the compiler domain and holds the loaded assembly there. The outer domain
        /// only ever talks to it through the remoting reference.
        /// </summary>
        class Proxy : MarshalByRefObject
        {
            private Assembly iAssembly;

            // The proxy lives as long as its domain, which Dispose unloads: no lease ends it first.
            public override Object InitializeLifetimeService()
            {
                return null;
            }

            public void Load(string aPath)
            {
                // This runs in the compiler domain, so the assembly is loaded there and not into
                // the caller's domain.
                iAssembly = Assembly.UnsafeLoadFrom(aPath);
            }

            public void Load(byte[] aAssembly)
            {
                iAssembly = Assembly.Load(aAssembly);
            }

            public UInt32 Version
            {
                get
                {
                    // The engine type is found by its full name in the loaded assembly. The
                    // reflection call reads the public Version property through its getter, and
                    // Convert.ToUInt32 turns whatever numeric value comes back into the unsigned
                    // result.
                    Object compiler = iAssembly.CreateInstance("Peldevio.ossExaktEngine.Compiler");
                    PropertyInfo property = compiler.GetType().GetProperty("Version");
                    if (property != null)
                    {
                        MethodInfo get = property.GetGetMethod();
                        Object result = get.Invoke(compiler, new Object[] { });
                        return Convert.ToUInt32(result);
                    }
                    return 1; // the v1 API predates the versioning scheme
                }
            }

            /// <summary>
            /// All three CompileSpeakerDesign variants call the same engine method name and differ
            /// only in the fifth argument. The engine the assembly provides must therefore match
            /// the variant used, which the version gates above enforce.
            /// </summary>
            public byte[] CompileSpeakerDesignV1(string aFirmwareXml, string aSpeakerDesignXml, string[] aMeasurementXmls, string[] aMeasurementXmlRootPaths, string aBuildArtifactsXml)
            {
                // The as cast yields null if the engine returns anything other than a byte array.
                return Invoke("CompileSpeakerDesign", new object[] { aFirmwareXml, aSpeakerDesignXml, aMeasurementXmls, aMeasurementXmlRootPaths, aBuildArtifactsXml }) as byte[];
            }

            public byte[] CompileSpeakerDesignV2(string aFirmwareXml, string aSpeakerDesignXml, string[] aMeasurementXmls, string[] aMeasurementXmlRootPaths, ConfigurationV2 aConfiguration)
            {
                return Invoke("CompileSpeakerDesign", new object[] { aFirmwareXml, aSpeakerDesignXml, aMeasurementXmls, aMeasurementXmlRootPaths, aConfiguration }) as byte[];
            }

            public byte[] CompileSpeakerDesignV3(string aFirmwareXml, string aSpeakerDesignXml, string[] aMeasurementXmls, string[] aMeasurementXmlRootPaths, ConfigurationV3 aConfiguration)
            {
                return Invoke("CompileSpeakerDesign", new object[] { aFirmwareXml, aSpeakerDesignXml, aMeasurementXmls, aMeasurementXmlRootPaths, aConfiguration }) as byte[];
            }

            public byte[] CompileFlatEq(string aFirmwareXml)
            {
                return Invoke("CompileFlatEq", new object[] { aFirmwareXml }) as byte[];
            }

            public byte[] CompileEq(string[] aEqInputs, string aFirmwareXml, string aSpeakerDesignXml, string aOptimisationXml, string aConfigurationXml)
            {
                return Invoke("CompileEq", new object[] { aEqInputs, aFirmwareXml, aSpeakerDesignXml, aOptimisationXml, aConfigurationXml }) as byte[];
            }

            /// <summary>
            /// A new engine object is created for every call, so no engine state carries over
            /// between compile calls. The method is looked up by name alone among public methods,
            /// and the argument array is passed as given.
            /// </summary>
            private Object Invoke(string aName, Object[] aArgs)
            {
                Object compiler = iAssembly.CreateInstance("Peldevio.ossExaktEngine.Compiler");
                MethodInfo method = compiler.GetType().GetMethod(aName);
                return method.Invoke(compiler, aArgs);
            }
        }

        /// <summary>
        /// Owned by this object: created in the constructor and unloaded by Dispose.
        /// </summary>
        private AppDomain iAppDomain;
        private Proxy iProxy;
    }
} 
