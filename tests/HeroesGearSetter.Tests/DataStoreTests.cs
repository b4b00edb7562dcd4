/*
 * Exercises DataStore's file handling on the real DataStore.Dir: unpacking samples, tolerant item
 * parsing, fallback settings, and dungeon saving. The constructor wipes the directory, so each
 * test starts from an empty data folder.
 */
using System.IO;
using HeroesGearSetter;
using Xunit;

// Every test that touches DataStore.Dir is in this class, so xunit runs them one at a time.
public class DataStoreTests
{
    // MainWindow's blank gear slots, written on a first run.
    static readonly string[] BlankSlots =
        ["무기", "보조장비", "투구", "상의", "하의", "장갑", "신발", "반지1", "반지2", "귀걸이", "벨트", "브로치", "아티팩트", "목걸이", "로드"];

    /// <summary>
    /// xunit creates a new instance for every test, so this delete runs before each one.
    /// </summary>
    public DataStoreTests()
    {
        if (Directory.Exists(DataStore.Dir)) Directory.Delete(DataStore.Dir, true);
    }

    [Fact]
    public void FirstStartUnpacksSamplesThatFitEveryBlankSlot()
    {
        DataStore.EnsureSamples();

        // EnsureSamples writes the enchant sample but no items file, and LoadItems then returns an
        // empty list.
        Assert.True(File.Exists(DataStore.EnchantsPath));
        Assert.False(File.Exists(DataStore.ItemsPath));   // blank gear is written by the window
        Assert.Empty(DataStore.LoadItems());
        var enchants = DataStore.LoadEnchants();
        // For each of the 15 blank slots, the samples must hold both a 접두 and a 접미 whose parts
        // overlap that slot's parts.
        foreach (var slot in BlankSlots)
            foreach (var kind in new[] { "접두", "접미" })
                Assert.Contains(enchants, e => e.Kind == kind && e.Parts.Overlaps(EnchantCatalog.PartsOfSlot(slot)));
        var dungeons = DataStore.LoadDungeons();
        Assert.Equal(3, dungeons.Count);
        Assert.All(dungeons, d => Assert.True(d.Name.Length > 0 && d.Balance > 0 && d.CritCap > 0));

        // A second EnsureSamples must not overwrite a file that already exists, even one whose
        // content is not valid CSV.
        File.WriteAllText(DataStore.EnchantsPath, "changed");
        DataStore.EnsureSamples();
        Assert.Equal("changed", File.ReadAllText(DataStore.EnchantsPath));
    }

    [Fact]
    public void ParseItemsRefusesAnItemWithNoNameOrSlot()
    {
        // The leading // line and the trailing comma are accepted. A group given without choices
        // still gets a non-null Choices list.
        var items = DataStore.ParseItems("// 주석\n[{\"이름\": \"검\", \"슬롯\": \"무기\", \"변경옵션\": [{\"그룹\": \"g\"}]},]");
        Assert.NotNull(items[0].Options[0].Choices);

        // A missing 이름 and a whitespace-only 슬롯 are both rejected.
        Assert.Throws<InvalidDataException>(() => DataStore.ParseItems("[{\"슬롯\": \"무기\"}]"));
        Assert.Throws<InvalidDataException>(() => DataStore.ParseItems("[{\"이름\": \"검\", \"슬롯\": \" \"}]"));
    }

    [Fact]
    public void BrokenSettingsGiveDefaults()
    {
        Directory.CreateDirectory(DataStore.Dir);
        // The JSON is cut off, so LoadSettings falls back to all defaults. ApiKey ends up empty
        // even though "k" appears before the break.
        File.WriteAllText(DataStore.SettingsPath, "{ \"ApiKey\": \"k\", ");

        var s = DataStore.LoadSettings();

        Assert.Equal(("", "heroes/v2/character/stat?ocid={ocid}", true), (s.ApiKey, s.StatPath, s.OwnedEnchantOnly));
    }

    [Fact]
    public void SaveDungeonsDropsUnnamedRowsAndLoadsBack()
    {
        // The row whose name is only a space is dropped on save, so one dungeon loads back with
        // its values intact.
        DataStore.SaveDungeons([
            new Dungeon { Name = "검은 성채", Balance = 90, CritCap = 45, HotSpring = false },
            new Dungeon { Name = " ", Balance = 1 },
        ]);

        var d = Assert.Single(DataStore.LoadDungeons());
        Assert.Equal(("검은 성채", 90.0, 45.0, false), (d.Name, d.Balance, d.CritCap, d.HotSpring));
    }
}
