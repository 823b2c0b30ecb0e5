/*
 * Maps positions in a speaker's local frame to room coordinates. SpeakerXform1pt stores a world
 * origin: the measured position shifted by half the speaker's width along Y. For a front-right
 * speaker it also flips local Y before adding that origin. SpeakerXform first mirrors a
 * front-right position across the room width, then delegates to SpeakerXform1pt with metrics
 * deserialised from XML.
 */
using System;
using Peldevio.ossExaktOptimisation;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class SpeakerXform1pt : ISpeakerXform
    {
        public SpeakerXform1pt(VectorNullable aMeasuredPosition, SpeakerMetricsV1 aSpeakerMetrics, EUserChannel aSpeakerChannel)
        {
            // Any channel other than mono, front left or front right throws
            // NotImplementedException.
            switch (aSpeakerChannel)
            {
                case EUserChannel.Mono:
                case EUserChannel.FrontLeft:
                    iReflectY = false;
                    break;
                case EUserChannel.FrontRight:
                    iReflectY = true;
                    break;
                default:
                    throw new NotImplementedException();
            }

            // Transform measured position to an origin

            // 1. Measured position
            VectorNullable worldSpeakerPosition = aMeasuredPosition;

            // 2. Offset to speaker's acoustic centre from speaker's orthage centre
            Vector speakerOrigin = new Vector() { X = 0, Y = -aSpeakerMetrics.Width * 0.5, Z = 0 };

            // Example: a width of 0.4 gives an offset Y of -0.2, or +0.2 when reflected. A
            // measured Y of 1.0 then gives an origin Y of 1.2 or 0.8.
            if (iReflectY)
            {
                speakerOrigin.Y = -speakerOrigin.Y;
            }

            // Value throws InvalidOperationException if any measured coordinate is null.
            iWorldSpeakerOrigin = new Vector() { X = worldSpeakerPosition.X.Value - speakerOrigin.X, Y = worldSpeakerPosition.Y.Value - speakerOrigin.Y, Z = worldSpeakerPosition.Z.Value - speakerOrigin.Z };
        }

        /// <summary>
        /// Copies the input, negates Y when reflected, then adds the stored origin. The caller's
        /// vector is left unchanged.
        /// </summary>
        public Vector Xform(Vector aPosition)
        {
            Vector ret = new Vector() { X = aPosition.X, Y = aPosition.Y, Z = aPosition.Z };

            if (iReflectY)
            {
                ret.Y = -ret.Y;
            }

            ret.X += iWorldSpeakerOrigin.X;
            ret.Y += iWorldSpeakerOrigin.Y;
            ret.Z += iWorldSpeakerOrigin.Z;

            return ret;
        }

        private Vector iWorldSpeakerOrigin;
        private bool iReflectY;
    }

    public class SpeakerXform : ISpeakerXform
    {
        public SpeakerXform(VectorNullable aPosition, EUserChannel aChannel, string aSpeakerMetricsXml, VectorNullable aRoomDimensions)
        {
            switch (aChannel)
            {
                case EUserChannel.Mono:
                case EUserChannel.FrontLeft:
                    iXform = new SpeakerXform1pt(aPosition, Peldevio.ossExaktXml.Serialiser.Deserialise<SpeakerMetricsV1>(aSpeakerMetricsXml), aChannel);
                    break;
                case EUserChannel.FrontRight:
                    // For front right, Y becomes the room width minus Y. In a room of width 5, a
                    // speaker at Y 4.5 is passed on at Y 0.5.
                    iXform = new SpeakerXform1pt(new VectorNullable() { X = aPosition.X, Y = aRoomDimensions.Y - aPosition.Y, Z = aPosition.Z }, Peldevio.ossExaktXml.Serialiser.Deserialise<SpeakerMetricsV1>(aSpeakerMetricsXml), aChannel);
                    break;
                default:
                    throw new System.NotImplementedException();
            }
        }

        public Vector Xform(Vector aPosition)
        {
            return iXform.Xform(aPosition);
        }

        private ISpeakerXform iXform;
    }
}
