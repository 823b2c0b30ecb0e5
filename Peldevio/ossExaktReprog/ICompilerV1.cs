/*
 * Declares the first compiler contract, which turns XML text inputs into byte arrays: a speaker
 * design with measurements and build artifacts, a flat eq from firmware alone, or an eq built from
 * several inputs.
 */
using System;
using System.Collections.Generic;


namespace Peldevio.ossExaktReprog
{
    public interface ICompilerV1
    {
        Byte[] CompileSpeakerDesign(String aFirmwareXml,
                                    String aSpeakerDesignXml,
                                    IEnumerable<IMeasurementXml> aMeasurements,
                                    String aBuildArtifactsXml
            );

        Byte[] CompileFlatEq(String aFirmwareXml);
        /// <summary>
        /// The speaker design, optimisation and configuration XML arguments are optional and
        /// default to null.
        /// </summary>
        Byte[] CompileEq(IEnumerable<String> aEqInputs,
                         String aFirmwareXml,
                         String aSpeakerDesignXml = null,
                         String aOptimisationXml = null,
                         String aConfigurationXml = null);
    }
}
