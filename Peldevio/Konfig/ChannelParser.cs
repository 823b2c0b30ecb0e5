/*
 * Converts between colon-separated channel codes and EExaktChannel values in both directions, as
 * used for the speaker channel parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.Konfig
{
    public static class ChannelParser
    {
        public static IEnumerable<EExaktChannel> ParseChannels(string aChannels)
        {
            // Select is deferred, so the string is split and mapped each time the result is
            // enumerated, not here. For example "FL:FR" yields FrontLeft then FrontRight, and an
            // empty string yields a single Unknown because Split returns one empty token.
            return aChannels.Split(':').Select(c =>
            {
                switch (c)
                {
                    case "OFF":
                        return EExaktChannel.Off;
                    case "FL":
                        return EExaktChannel.FrontLeft;
                    case "FR":
                        return EExaktChannel.FrontRight;
                    case "C":
                        return EExaktChannel.Center;
                    case "S":
                        return EExaktChannel.Subwoofer;
                    case "SL":
                        return EExaktChannel.SurroundLeft;
                    case "SR":
                        return EExaktChannel.SurroundRight;
                    case "RL":
                        return EExaktChannel.RearLeft;
                    case "RR":
                        return EExaktChannel.RearRight;
                    // Any unrecognised code, including a differently-cased one, becomes Unknown
                    // rather than failing.
                    default:
                        return EExaktChannel.Unknown;
                }
            });
        }

        public static string ChannelsToString(IEnumerable<EExaktChannel> aChannels)
        {
            // String.Join enumerates at once, so an unmappable value throws during this call; for
            // example Center then Subwoofer gives "C:S".
            return String.Join(":", aChannels.Select(c =>
            {
                switch (c)
                {
                    case EExaktChannel.Off:
                        return "OFF";
                    case EExaktChannel.FrontLeft:
                        return "FL";
                    case EExaktChannel.FrontRight:
                        return "FR";
                    case EExaktChannel.Center:
                        return "C";
                    case EExaktChannel.Subwoofer:
                        return "S";
                    case EExaktChannel.SurroundLeft:
                        return "SL";
                    case EExaktChannel.SurroundRight:
                        return "SR";
                    case EExaktChannel.RearLeft:
                        return "RL";
                    case EExaktChannel.RearRight:
                        return "RR";
                    // Unknown lands here, so a list parsed from an unrecognised code cannot be
                    // written back.
                    default:
                        throw new InvalidOperationException();
                }
            }));
        }
    }
}
