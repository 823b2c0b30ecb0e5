/*
 * Maps speaker layout strings such as "5.1" to EExaktSpeakerConfig values and back, for the hub's
 * speaker profile parameter.
 */
using System;

namespace Peldevio.Konfig
{
    public static class SpeakerConfigParser
    {
        /// <summary>
        /// The round trip holds for the five named layouts: SpeakerConfigToString of Surround31
        /// gives "3.1", which parses back to Surround31.
        /// </summary>
        public static EExaktSpeakerConfig ParseSpeakerConfig(string aSpeakerConfig)
        {
            switch (aSpeakerConfig)
            {
                case "2.0":
                    return EExaktSpeakerConfig.Stereo20;
                case "2.1":
                    return EExaktSpeakerConfig.Surround21;
                case "3.1":
                    return EExaktSpeakerConfig.Surround31;
                case "5.1":
                    return EExaktSpeakerConfig.Surround51;
                case "7.1":
                    return EExaktSpeakerConfig.Surround71;
                // Matching is exact, so strings like "5.1 " give Unknown, which ExaktHubState
                // drops from allowed lists.
                default:
                    return EExaktSpeakerConfig.Unknown;
            }
        }

        public static string SpeakerConfigToString(EExaktSpeakerConfig aSpeakerConfig)
        {
            switch (aSpeakerConfig)
            {
                case EExaktSpeakerConfig.Stereo20:
                    return "2.0";
                case EExaktSpeakerConfig.Surround21:
                    return "2.1";
                case EExaktSpeakerConfig.Surround31:
                    return "3.1";
                case EExaktSpeakerConfig.Surround51:
                    return "5.1";
                case EExaktSpeakerConfig.Surround71:
                    return "7.1";
                default:
                    // Unknown has no string form and throws, so only the five named layouts can be
                    // written.
                    throw new InvalidOperationException();
            }
        }
    }
}
