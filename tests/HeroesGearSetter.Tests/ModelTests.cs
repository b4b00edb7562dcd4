/*
 * Checks SlotEntry, which holds one slot's selected ItemDef and a selection for each option group.
 * Its Total and Summary add the picked choices to the item's Base stats.
 */
using HeroesGearSetter;
using Xunit;

public class SlotEntryTests
{
    static ItemDef Sword() => new()
    {
        Name = "검", Slot = "무기", Base = new StatBlock { Balance = 5 },
        Options =
        [
            new OptionGroup { Name = EnchantCatalog.PrefixGroup, Choices =
            [
                new OptionChoice { Name = "날카로운 (5랭크)", Stats = new StatBlock { Crit = 1 } },
                new OptionChoice { Name = "정교한 (4랭크)", Stats = new StatBlock { Crit = 2, AtkSpeed = 1 } },
            ] },
        ],
    };

    /// <summary>
    /// Assigning Item raises Changed once, rebuilds Groups with each group's first choice selected,
    /// and updates Total and Summary.
    /// </summary>
    [Fact]
    public void NewItemRebuildsGroupsAndTotals()
    {
        var sword = Sword();
        var entry = new SlotEntry("무기", [ItemDef.None("무기"), sword]);
        int changed = 0;
        entry.Changed += () => changed++;

        entry.Item = sword;

        Assert.Equal(1, changed);
        Assert.Equal("날카로운 (5랭크)", Assert.Single(entry.Groups).Selected!.Name);
        Assert.Equal(1, entry.Total.Crit);
        Assert.Equal("크리 +1, 밸런스 +5", entry.Summary);
        // The summary's 밸런스 +5 comes from Base, and the prefix's crit is added only to the entry's
        // Total.
        Assert.Equal(0, sword.Base.Crit);   // the item's own stats are not summed into

        // The first candidate starts with its option groups, so its picks count from the start.
        var first = new SlotEntry("무기", [Sword()]);
        // With the sword as the only candidate, it is already Item, so selecting 정교한 by name
        // changes the summary to crit 2 and speed 1.
        first.Select(first.Item.Options[0], new OptionChoice { Name = "정교한 (4랭크)" });
        Assert.Equal("크리 +2, 밸런스 +5, 공속 +1", first.Summary);
    }

    [Fact]
    public void SelectAndSelectByApiPickByNameAndKeepThePickForUnknownNames()
    {
        var entry = new SlotEntry("무기", [ItemDef.None("무기"), Sword()]) { Item = Sword() };
        var group = entry.Groups[0];

        // A group and choice of another ItemDef (as the optimizer's picks are) apply by name.
        entry.Select(new OptionGroup { Name = EnchantCatalog.PrefixGroup }, new OptionChoice { Name = "정교한 (4랭크)" });
        Assert.Equal("정교한 (4랭크)", group.Selected!.Name);
        Assert.Equal("크리 +2, 밸런스 +5, 공속 +1", entry.Summary);
        // A name that is not in the group leaves the current selection unchanged.
        entry.Select(group.Group, new OptionChoice { Name = "없는 인챈트" });
        Assert.Equal("정교한 (4랭크)", group.Selected!.Name);

        Assert.True(entry.SelectByApi(EnchantCatalog.PrefixGroup, "날카로운 인챈트 스크롤"));
        Assert.Equal("날카로운 (5랭크)", group.Selected!.Name);
        Assert.False(entry.SelectByApi(EnchantCatalog.PrefixGroup, "없는 인챈트"));
        // The sword has no suffix group, so SelectByApi returns false and changes nothing.
        Assert.False(entry.SelectByApi(EnchantCatalog.SuffixGroup, "날카로운"));
        Assert.Equal("날카로운 (5랭크)", group.Selected!.Name);
    }
}
