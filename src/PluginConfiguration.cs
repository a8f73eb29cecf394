/*
 * Holds the plug-in's saved settings: schema version 1 and two companion-data directory paths,
 * both empty until set.
 */
using Dalamud.Configuration;

namespace NormeFen.Aetheris;

internal sealed class PluginConfiguration : IPluginConfiguration
{
    public int Version { get; set; } = 1;
    public string CompanionDataDirectory { get; set; } = string.Empty;
    public string PreviousCompanionDataDirectory { get; set; } = string.Empty;
}
