/*
 * Describes a companion profile as JSON-serialized classes: display name, load and start flags,
 * identity, appearance with equipment slots, an optional Penumbra binding, personality and an
 * optional template source. Every class with a [JsonExtensionData] dictionary keeps JSON
 * properties it has no member for, so those survive a read and rewrite. The profile's CreateDraft
 * walks the tree, calling each part's CreateDraft or building new binding and template objects. It
 * also clones the extension JSON, so a draft can be edited without changing the profile it came
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NormeFen.Aetheris.Characters;

internal sealed class CompanionProfile
{
    /// <summary>
    /// New profiles start at this version. CreateDraft copies the existing SchemaVersion instead of
    /// resetting it, so a draft of a version-1 profile stays at 1.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = "Neuer Companion";
    public bool AutoLoadEnabled { get; set; }

    public bool AutoStartEnabled { get; set; }

    public CharacterIdentity Identity { get; set; } = new();
    public CharacterAppearance Appearance { get; set; } = new();
    /// <summary>
    /// Penumbra and TemplateSource are nullable, with null meaning no binding or no template.
    /// CreateDraft keeps null as null and otherwise builds a new object field by field.
    /// </summary>
    public PenumbraAppearanceBinding? Penumbra { get; set; }
    public CompanionPersonality Personality { get; set; } = new();
    public AppearanceTemplateReference? TemplateSource { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Receives every JSON property of the profile object that matches no property here, for
    /// example an unknown "notes" field, and writes it back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Builds a copy with the same Id and timestamps. Lists, dictionaries and nested objects are
    /// new instances, and strings are shared, which is harmless because they are immutable.
    /// </summary>
    public CompanionProfile CreateDraft()
    {
        return new CompanionProfile
        {
            SchemaVersion = SchemaVersion,
            Id = Id,
            DisplayName = DisplayName,
            AutoLoadEnabled = AutoLoadEnabled,
            AutoStartEnabled = AutoStartEnabled,
            Identity = Identity.CreateDraft(),
            Appearance = Appearance.CreateDraft(),
            Penumbra = Penumbra is null
                ? null
                : new PenumbraAppearanceBinding
                {
                    CollectionId = Penumbra.CollectionId,
                    CollectionName = Penumbra.CollectionName,
                },
            Personality = Personality?.CreateDraft() ?? new CompanionPersonality(),
            TemplateSource = TemplateSource is null
                ? null
                : new AppearanceTemplateReference
                {
                    SourceKind = TemplateSource.SourceKind,
                    SourceDescription = TemplateSource.SourceDescription,
                    SourceName = TemplateSource.SourceName,
                    SourceIdentifier = TemplateSource.SourceIdentifier,
                    SourcePath = TemplateSource.SourcePath,
                    ImportedAt = TemplateSource.ImportedAt,
                    GameDataVersion = TemplateSource.GameDataVersion,
                },
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
            ExtensionData = CloneExtensionData(ExtensionData),
        };
    }

    /// <summary>
    /// Returns null for null. Otherwise it returns a new ordinal-keyed dictionary whose JsonElement
    /// values are cloned, so they stay readable after the JsonDocument they were parsed from is
    /// disposed.
    /// </summary>
    private static Dictionary<string, JsonElement>? CloneExtensionData(
        Dictionary<string, JsonElement>? source)
    {
        return source?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone(),
            StringComparer.Ordinal);
    }
}

/// <summary>
/// Four-field snapshot of a profile, with the character name as a top-level value instead of nested
/// in an identity object.
/// </summary>
internal sealed record CompanionProfileSummary(
    Guid Id,
    string DisplayName,
    string CharacterName,
    DateTimeOffset UpdatedAt);

internal sealed class CharacterIdentity
{
    public string CharacterName { get; set; } = string.Empty;
    public string Epithet { get; set; } = string.Empty;
    public string Pronouns { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string Occupation { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Copies the five strings and clones extension data the same way as CloneExtensionData on the
    /// profile.
    /// </summary>
    public CharacterIdentity CreateDraft()
    {
        return new CharacterIdentity
        {
            CharacterName = CharacterName,
            Epithet = Epithet,
            Pronouns = Pronouns,
            Origin = Origin,
            Occupation = Occupation,
            ExtensionData = ExtensionData?.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal),
        };
    }
}

internal sealed class CharacterAppearance
{
    public string RaceId { get; set; } = string.Empty;
    public string TribeId { get; set; } = string.Empty;
    public string GenderId { get; set; } = string.Empty;
    public string BodyTypeId { get; set; } = string.Empty;
    /// <summary>
    /// The appearance dictionaries compare keys ordinally, so "Eyes" and "eyes" are separate
    /// entries. CreateDraft rebuilds each with the same comparer, so a draft keeps that behavior.
    /// </summary>
    public Dictionary<string, string> LegacyImportedLabels { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> CustomizationOptions { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> CustomColorOverridesHex { get; set; } = new(StringComparer.Ordinal);
    public uint FacewearId { get; set; }
    public int FacewearColorId { get; set; }
    /// <summary>
    /// Each slot's value is copied through its own CreateDraft, so changing an item or stain on a
    /// draft slot leaves the original slot as it was.
    /// </summary>
    public Dictionary<string, EquipmentAppearance> EquipmentSlots { get; set; } = new(StringComparer.Ordinal);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    public CharacterAppearance CreateDraft()
    {
        return new CharacterAppearance
        {
            RaceId = RaceId,
            TribeId = TribeId,
            GenderId = GenderId,
            BodyTypeId = BodyTypeId,
            LegacyImportedLabels = new Dictionary<string, string>(
                LegacyImportedLabels,
                StringComparer.Ordinal),
            CustomizationOptions = new Dictionary<string, int>(
                CustomizationOptions,
                StringComparer.Ordinal),
            CustomColorOverridesHex = new Dictionary<string, string>(
                CustomColorOverridesHex,
                StringComparer.Ordinal),
            EquipmentSlots = EquipmentSlots.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.CreateDraft(),
                StringComparer.Ordinal),
            FacewearId = FacewearId,
            FacewearColorId = FacewearColorId,
            ExtensionData = ExtensionData?.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal),
        };
    }
}

internal sealed class EquipmentAppearance
{
    public uint ItemId { get; set; }
    public uint PrimaryStainId { get; set; }
    public uint SecondaryStainId { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    public EquipmentAppearance CreateDraft()
    {
        return new EquipmentAppearance
        {
            ItemId = ItemId,
            PrimaryStainId = PrimaryStainId,
            SecondaryStainId = SecondaryStainId,
            ExtensionData = ExtensionData?.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal),
        };
    }
}

internal sealed class CompanionPersonality
{
    /// <summary>
    /// Five free-text fields, all empty by default and copied unchanged by CreateDraft, with no
    /// length or content rules applied here.
    /// </summary>
    public string PrePrompt { get; set; } = string.Empty;
    public string CoreTraits { get; set; } = string.Empty;
    public string SpeakingStyle { get; set; } = string.Empty;
    public string Background { get; set; } = string.Empty;
    public string BehavioralGuidelines { get; set; } = string.Empty;

    public CompanionPersonality CreateDraft()
    {
        return new CompanionPersonality
        {
            PrePrompt = PrePrompt,
            CoreTraits = CoreTraits,
            SpeakingStyle = SpeakingStyle,
            Background = Background,
            BehavioralGuidelines = BehavioralGuidelines,
        };
    }
}

internal sealed class PenumbraAppearanceBinding
{
    /// <summary>
    /// Has no copy method of its own. CompanionProfile.CreateDraft copies these two fields
    /// directly, so a new field here must also be added there to reach drafts.
    /// </summary>
    public string CollectionId { get; set; } = string.Empty;
    public string CollectionName { get; set; } = string.Empty;
}

internal sealed class AppearanceTemplateReference
{
    public string SourceKind { get; set; } = string.Empty;
    public string SourceDescription { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string SourceIdentifier { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the moment of construction, so JSON without ImportedAt gets the current UTC time
    /// on load. Drafts copy the stored value instead.
    /// </summary>
    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.UtcNow;
    public string GameDataVersion { get; set; } = string.Empty;
}
