/*
 * Derives the speaker choice (manufacturer and type, channel count and stream id) from a room
 * configuration's speaker design attributes.
 */
namespace Peldevio.ossExaktCompatibility
{
using System;

	public class UserConfiguration
	{
		public UserConfiguration(RoomConfiguration aRoomConfiguration)
		{
			SpeakerTypeId = new SpeakerTypeId(
				aRoomConfiguration.SpeakerDesign.Attributes["speakermanufacturer"],
				aRoomConfiguration.SpeakerDesign.Attributes["speakertype"]);
			// UInt32.Parse throws if channels is not a non-negative integer.
			this.Channels = UInt32.Parse(aRoomConfiguration.SpeakerDesign.Attributes["channels"]);
			this.StreamId = aRoomConfiguration.SpeakerDesign.Attributes["streamid"];
		}

		public SpeakerTypeId SpeakerTypeId { get; private set; }
		public UInt32 Channels { get; private set; }
		public String StreamId { get; private set; }
    }
}
