// Stand-in for the loader's game-object and command types: the local player and /commands.
namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    public interface IPlayerCharacter
    {
        nint Address { get; }
        ushort ObjectIndex { get; }
        CustomizeData CustomizeData { get; }
    }

    public sealed class PlayerCharacter(nint address, ushort objectIndex, byte[] customize) : IPlayerCharacter
    {
        public nint Address => address;
        public ushort ObjectIndex => objectIndex;
        public CustomizeData CustomizeData => new(customize);
    }

    /// <summary>
    /// Reads the character's customize bytes as the game lays them out; a short array throws on
    /// the first field it lacks. Bit 7 of a few bytes is a flag beside the value in bits 0-6.
    /// </summary>
    public sealed class CustomizeData(byte[] data)
    {
        public byte Race => data[0];
        public byte Sex => data[1];
        public byte BodyType => data[2];
        public byte Height => data[3];
        public byte Tribe => data[4];
        public byte Face => data[5];
        public byte Hairstyle => data[6];
        public bool Highlights => (data[7] & 0x80) != 0;
        public byte SkinColor => data[8];
        public byte EyeColorRight => data[9];
        public byte HairColor => data[10];
        public byte HighlightsColor => data[11];
        public bool FacialFeature1 => (data[12] & 0x01) != 0;
        public bool FacialFeature2 => (data[12] & 0x02) != 0;
        public bool FacialFeature3 => (data[12] & 0x04) != 0;
        public bool FacialFeature4 => (data[12] & 0x08) != 0;
        public bool FacialFeature5 => (data[12] & 0x10) != 0;
        public bool FacialFeature6 => (data[12] & 0x20) != 0;
        public bool FacialFeature7 => (data[12] & 0x40) != 0;
        public bool LegacyTattoo => (data[12] & 0x80) != 0;
        public byte TattooColor => data[13];
        public byte Eyebrows => data[14];
        public byte EyeColorLeft => data[15];
        public byte EyeShape => (byte)(data[16] & 0x7F);
        public bool SmallIris => (data[16] & 0x80) != 0;
        public byte Nose => data[17];
        public byte Jaw => data[18];
        public byte Mouth => (byte)(data[19] & 0x7F);
        public bool Lipstick => (data[19] & 0x80) != 0;
        public byte LipColorFurPattern => data[20];
        public byte MuscleMass => data[21];
        public byte TailShape => data[22];
        public byte BustSize => data[23];
        public byte FacePaint => (byte)(data[24] & 0x7F);
        public bool FacePaintReversed => (data[24] & 0x80) != 0;
        public byte FacePaintColor => data[25];
    }
}

namespace Dalamud.Game.Command
{
    public sealed class CommandInfo(CommandInfo.HandlerDelegate handler)
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public HandlerDelegate Handler => handler;
        public string HelpMessage { get; init; } = string.Empty;
    }
}

namespace Dalamud.IoC
{
    /// <summary>
    /// Marks a static property the loader fills with a service before it constructs the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PluginServiceAttribute : Attribute
    {
    }
}

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}
