/*
 * IBlobFactory turns a configuration, firmware XML, measurements and optimisation settings into
 * byte arrays. It produces coefficients, an equaliser, or a flat equaliser that needs only the
 * firmware XML.
 */
using System.Collections.Generic;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Peldevio.ossExaktOptimisation;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IBlobFactory
        {
            byte[] Coeffs(IExaktDeviceSinkExternalConfiguration aConfiguration, ExaktRoomConfiguration aRoomConfiguration, string aFirmwareXml, IEnumerable<IMeasurementXml> aMeasurements);
            byte[] Eq(IEnumerable<string> aEqInputs, ICacheItem aSpeakerDesign, string aFirmwareXml, string aOptimisationXml, string aOptimisationConfigurationXml);
            byte[] FlatEq(string aFirmwareXml);
        }
    }
}
