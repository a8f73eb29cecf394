/*
 * Checks the character and equipment catalogs against the sample game sheets that TestHost
 * provides, plus one run of the host executable with no sheet reader loaded at all. The catalog
 * tests build a DataManager directly from a Lumina ExcelModule and query races, tribes, genders,
 * body types, customize keys, items and stains by numeric ID, so every expected list follows from
 * the sample rows. The remaining test starts Host.dll as a child dotnet process, feeds it commands
 * on standard input and then reads the saved companion file from a temporary config folder.
 */
using System.Diagnostics;
using Dalamud.Plugin.Services;
using Lumina.Excel;
using NormeFen.Aetheris.Characters;

namespace Aetheris.Tests;

public sealed class CatalogTests
{
    /// <summary>
    /// The ExcelModule's GetSheet method group is handed over as the sheet source, so each test
    /// gets a fresh DataManager over the same sample data.
    /// </summary>
    private static DataManager SampleData() => new(new ExcelModule(TestHost.SampleGameData).GetSheet);

    private static string[] Labels(IEnumerable<CharacterDataOption> options) => options.Select(option => option.Label).ToArray();

    [Fact]
    public void TribesGendersAndBodyTypesFollowTheChosenRaceTribeAndGender()
    {
        var catalog = new CharacterDataCatalog(SampleData());

        Assert.Equal(["Hyuran", "Elezen", "Lalafell", "Miqo'te"], Labels(catalog.Races));
        Assert.Equal(["Sonnensucher", "Mondhüter"], Labels(catalog.GetTribes(4)));
        Assert.Equal(["Männlich", "Weiblich"], Labels(catalog.GetGenders(4, 7)));
        // Creation data only for the female Halmling; none for the Dunkelalb; tribe 7 is no Hyuran tribe.
        Assert.Equal(["Weiblich"], Labels(catalog.GetGenders(3, 5)));
        // Race, tribe and gender are matched together: a combination without creation data yields
        // an empty list rather than falling back to another tribe or gender.
        Assert.Empty(catalog.GetGenders(2, 4));
        Assert.Empty(catalog.GetGenders(1, 7));
        // Body types also depend on gender, so the same race and tribe give one body type with
        // gender 1 and none with gender 0.
        Assert.Equal(["Erwachsen"], Labels(catalog.GetBodyTypes(3, 5, 1)));
        Assert.Equal(["Erwachsen", "Älter"], Labels(catalog.GetBodyTypes(1, 1, 0)));
        Assert.Empty(catalog.GetBodyTypes(3, 5, 0));
    }

    [Fact]
    public void ACustomizeKeyIsOfferedOnlyForTheCombinationsThatListIt()
    {
        var catalog = new CharacterDataCatalog(SampleData());

        // BustSize is listed for race 1, tribe 1 with gender 1 but not with gender 0, and
        // TailShape for race 4 but not race 1, so each key is offered per combination and not
        // globally.
        Assert.Equal(["Klein", "Mittel", "Groß"], Labels(catalog.GetCustomizationOptions("BustSize", 1, 1, 1)));
        Assert.Empty(catalog.GetCustomizationOptions("BustSize", 1, 1, 0));
        Assert.Equal(4, catalog.GetCustomizationOptions("TailShape", 4, 7, 0).Count);
        Assert.Empty(catalog.GetCustomizationOptions("TailShape", 1, 1, 0));
    }

    [Fact]
    public void WithoutTheGameDataReaderTheCharacterTabShowsTheErrorAndRawIdFields()
    {
        // The test process has the Lumina stand-in loaded, so a host started without --data runs apart.
        var config = TestHost.NewDirectory();
        try
        {
            // Only standard input and output are redirected. The script ends with quit and an
            // empty entry, so the last command is also newline-terminated, and closing input tells
            // the host that no more commands follow.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--game", TestHost.SampleGameState, "--config", config })
                start.ArgumentList.Add(argument);
            using var host = Process.Start(start)!;
            host.StandardInput.Write(string.Join("\n", "openmain", "click Charaktere", "frame", "click Neuen Companion anlegen", "frame",
                "type Basis-Rasse-ID=4", "type Körpermodell-ID=3", "frame", "click Speichern", "frame", "quit", ""));
            host.StandardInput.Close();
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child while the test waits for it to exit; the wait is capped at 60 seconds.
            var output = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60_000));

            Assert.Contains("Text: Lumina-Charakterdaten (Rassen und Volksstämme) konnten nicht geladen werden: Lumina-Datentyp 'Race' wurde nicht gefunden.", output);
            // Without the reader, the editor shows raw ID inputs and untouched fields stay as
            // empty strings; ReplaceLineEndings keeps the check independent of the platform's
            // newline.
            Assert.Contains("Input: Basis-Rasse-ID = \"4\"\n  Input: Volksstamm-ID = \"\"\n  Input: Geschlechts-ID = \"\"\n  Input: Körpermodell-ID = \"3\"", output.ReplaceLineEndings("\n"));
            var saved = File.ReadAllText(Directory.GetFiles(config, "companionconfig.json", SearchOption.AllDirectories).Single());
            // The IDs are stored as JSON strings, exactly as they were typed.
            Assert.Contains("\"raceId\": \"4\"", saved);
            Assert.Contains("\"bodyTypeId\": \"3\"", saved);
        }
        finally
        {
            Directory.Delete(config, recursive: true);
        }
    }

    [Fact]
    public void ItemSearchKeepsToTheSlotAndMatchesNameOrId()
    {
        var catalog = new EquipmentDataCatalog(SampleData());

        // Search stays within the given slot and ignores case, and a numeric query matches item
        // IDs, so 474 finds the same two rings as RING. A one-letter query returns nothing even
        // though b occurs in Baumwollwams, and the Tail slot finds no items.
        Assert.Equal(["Baumwollwams"], catalog.SearchItems("Body", "baum").Select(item => item.Name));
        Assert.Equal(["Baumwollkappe"], catalog.SearchItems("Head", "baum").Select(item => item.Name));
        Assert.Equal(["Kupferring", "Silberring"], catalog.SearchItems("Ring 1", "RING").Select(item => item.Name));
        Assert.Equal(["Kupferring", "Silberring"], catalog.SearchItems("Ring 2", "474").Select(item => item.Name));
        Assert.Empty(catalog.SearchItems("Body", "b"));
        Assert.Empty(catalog.SearchItems("Tail", "baum"));
    }

    [Fact]
    public void DyeSlotsComeFromTheItemsDyeCount()
    {
        var catalog = new EquipmentDataCatalog(SampleData());

        // The three items have two, one and no dye slots; the item with none still reports its
        // dyeability as known.
        Assert.Equal([2, 1, 0], new uint[] { 3271, 2052, 1601 }.Select(id => catalog.FindItem(id)!.DyeSlotCount));
        Assert.True(catalog.FindItem(1601)!.DyeabilityKnown);
        // Row 5 fits no gear slot and stays out of the catalog.
        Assert.Null(catalog.FindItem(5));
    }

    [Fact]
    public void StainColoursTurnFromRgbIntoAbgrWithFullAlpha()
    {
        // RgbaColor holds the sheet's RGB bytes reversed with opaque alpha in front, so 0x2F3C8A
        // becomes 0xFF8A3C2F.
        var catalog = new EquipmentDataCatalog(SampleData());

        // Königsblau is 0x2F3C8A (R 2F, G 3C, B 8A) in the sheet; row 0 has no name or colour and is left out.
        Assert.Equal(0xFF8A3C2Fu, catalog.Stains.Single(stain => stain.Name == "Königsblau").RgbaColor);
        Assert.Equal(9, catalog.StainCount);
    }
}
