/*
 * Declares a compiler contract that turns XML inputs into byte arrays. It differs from the first
 * contract only in the speaker design method, which takes a typed ConfigurationV2 object instead
 * of build-artifacts XML text.
 */
using System;
using System.Collections.Generic;

using Peldevio.ossExaktXml;


namespace Peldevio.ossExaktReprog
{
    public interface ICompilerV2
    {
        /// <summary>
        /// The configuration arrives as a parsed ConfigurationV2 object, while the firmware and
        /// design still arrive as raw XML strings.
        /// </summary>
        Byte[] CompileSpeakerDesign(String aFirmwareXml,
                                    String aSpeakerDesignXml,
                                    IEnumerable<IMeasurementXml> aMeasurements,
                                    ConfigurationV2 aConfiguration);

        Byte[] CompileFlatEq(String aFirmwareXml);
        Byte[] CompileEq(IEnumerable<String> aEqInputs,
                         String aFirmwareXml,
                         String aSpeakerDesignXml = null,
                         String aOptimisationXml = null,
                         String aConfigurationXml = null);
    }
}
