using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// The world state a postcard carries after its "Proteus" tag and version. ToFromBuffer reads
	/// and writes one layout; MiscBuffer goes last with its byte count in front, because WwBuffer
	/// stores no lengths.
	/// </summary>
	public class PostcardData
	{
		public int WorldSize;
		public int WorldSeed;
		public uint EasterEggFlags;
		public int Day;
		public float Hour;
		public int Season;
		public Vector3f PlayerPos;
		public float PlayerFacing;
		public float PlayerHeadTilt;
		public WwBuffer MiscBuffer;
		/// <summary>
		/// The format version read from the card; GameWorld reads ghosts only from version 2 on.
		/// </summary>
		public short LoadedVersion;

		public void ToFromBuffer(bool write, WwBuffer buff)
		{
			if (write)
			{
				buff.WriteInt(WorldSize);
				buff.WriteInt(WorldSeed);
				buff.WriteUInt(EasterEggFlags);
				buff.WriteInt(Day);
				buff.WriteFloat(Hour);
				buff.WriteInt(Season);
				buff.WriteVec3f(PlayerPos);
				buff.WriteFloat(PlayerFacing);
				buff.WriteFloat(PlayerHeadTilt);
				byte[] misc = MiscBuffer.ToArray();
				buff.WriteInt(misc.Length);
				foreach (byte b in misc)
					buff.WriteByte(b);
			}
			else
			{
				WorldSize = buff.ReadInt();
				WorldSeed = buff.ReadInt();
				EasterEggFlags = buff.ReadUInt();
				Day = buff.ReadInt();
				Hour = buff.ReadFloat();
				Season = buff.ReadInt();
				PlayerPos = buff.ReadVec3f();
				PlayerFacing = buff.ReadFloat();
				PlayerHeadTilt = buff.ReadFloat();
				byte[] misc = new byte[buff.ReadInt()];
				for (int i = 0; i < misc.Length; i++)
					misc[i] = buff.ReadByte();
				MiscBuffer = new WwBuffer(misc);
			}
		}
	}
}
