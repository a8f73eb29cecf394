/*
 * Copies the logged-in player's customize data into a new CharacterAppearance, using the object
 * table from Dalamud. TryCapture reads race, tribe, sex and body type into the string ID
 * properties and all other features into CustomizationOptions under fixed key names, with booleans
 * stored as 0 or 1. It needs no call order beyond construction, keeps no state other than the
 * object table, and reports failure through its return value and a German message.
 */
using Dalamud.Plugin.Services;
using System;
using System.Globalization;

namespace NormeFen.Aetheris.Characters;

/// <summary>
/// Reads the local player's customize data into a character appearance.
/// </summary>
internal sealed class PlayerAppearanceSnapshotImporter
{
    private readonly IObjectTable objectTable;

    /// <summary>
    /// A null object table is rejected here, so TryCapture can use the field without checking it.
    /// </summary>
    public PlayerAppearanceSnapshotImporter(IObjectTable objectTable)
    {
        this.objectTable = objectTable ?? throw new ArgumentNullException(nameof(objectTable));
    }

    /// <summary>
    /// The appearance out value is never null: it is a fresh empty instance whenever false is
    /// returned.
    /// </summary>
    public bool TryCapture(out CharacterAppearance appearance, out string errorMessage)
    {
        appearance = new CharacterAppearance();
        // A null LocalPlayer, for example on the title screen, gives false without touching
        // CustomizeData.
        if (objectTable.LocalPlayer is not { } player)
        {
            errorMessage = "Es ist aktuell kein lokaler Spielercharakter verfügbar. Bitte zuerst in einen Charakter einloggen.";
            return false;
        }

        try
        {
            var customize = player.CustomizeData;
            // Tribe is written to TribeId and Sex to GenderId, each as an invariant-culture
            // decimal string, so a raw byte 4 becomes "4".
            appearance.RaceId = Id(customize.Race);
            appearance.TribeId = Id(customize.Tribe);
            appearance.GenderId = Id(customize.Sex);
            appearance.BodyTypeId = Id(customize.BodyType);

            // The key names are fixed strings, and any code reading these options must use exactly
            // the same spelling.
            appearance.CustomizationOptions["Height"] = customize.Height;
            appearance.CustomizationOptions["Face"] = customize.Face;
            appearance.CustomizationOptions["Hairstyle"] = customize.Hairstyle;
            appearance.CustomizationOptions["SkinColor"] = customize.SkinColor;
            appearance.CustomizationOptions["EyeColorLeft"] = customize.EyeColorLeft;
            appearance.CustomizationOptions["EyeColorRight"] = customize.EyeColorRight;
            appearance.CustomizationOptions["HairColor"] = customize.HairColor;
            appearance.CustomizationOptions["HighlightsColor"] = customize.HighlightsColor;
            appearance.CustomizationOptions["TattooColor"] = customize.TattooColor;
            appearance.CustomizationOptions["Eyebrows"] = customize.Eyebrows;
            appearance.CustomizationOptions["Nose"] = customize.Nose;
            appearance.CustomizationOptions["Jaw"] = customize.Jaw;
            appearance.CustomizationOptions["LipColorFurPattern"] = customize.LipColorFurPattern;
            appearance.CustomizationOptions["MuscleMass"] = customize.MuscleMass;
            appearance.CustomizationOptions["TailShape"] = customize.TailShape;
            appearance.CustomizationOptions["BustSize"] = customize.BustSize;
            appearance.CustomizationOptions["FacePaintColor"] = customize.FacePaintColor;
            // Boolean features are stored as 1 or 0, so every entry in the dictionary is numeric.
            appearance.CustomizationOptions["Highlights"] = Flag(customize.Highlights);
            appearance.CustomizationOptions["FacialFeature1"] = Flag(customize.FacialFeature1);
            appearance.CustomizationOptions["FacialFeature2"] = Flag(customize.FacialFeature2);
            appearance.CustomizationOptions["FacialFeature3"] = Flag(customize.FacialFeature3);
            appearance.CustomizationOptions["FacialFeature4"] = Flag(customize.FacialFeature4);
            appearance.CustomizationOptions["FacialFeature5"] = Flag(customize.FacialFeature5);
            appearance.CustomizationOptions["FacialFeature6"] = Flag(customize.FacialFeature6);
            appearance.CustomizationOptions["FacialFeature7"] = Flag(customize.FacialFeature7);
            appearance.CustomizationOptions["LegacyTattoo"] = Flag(customize.LegacyTattoo);
            appearance.CustomizationOptions["EyeShape"] = customize.EyeShape;
            appearance.CustomizationOptions["SmallIris"] = Flag(customize.SmallIris);
            appearance.CustomizationOptions["Mouth"] = customize.Mouth;
            appearance.CustomizationOptions["Lipstick"] = Flag(customize.Lipstick);
            appearance.CustomizationOptions["FacePaint"] = customize.FacePaint;
            appearance.CustomizationOptions["FacePaintReversed"] = Flag(customize.FacePaintReversed);

            errorMessage = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // The partly filled instance is replaced with an empty one, so a caller never receives
            // a half-captured appearance.
            appearance = new CharacterAppearance();
            errorMessage = "Die Spieler-Erscheinung konnte nicht gelesen werden: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Using the invariant culture keeps IDs such as "12" the same on every system locale.
    /// </summary>
    private static string Id(byte value) => value.ToString(CultureInfo.InvariantCulture);
    private static int Flag(bool value) => value ? 1 : 0;
}
