/*
 * Checks EnchantCatalog's CSV handling and how it builds option groups. ParseCsv locates columns
 * by header name, and UpsertCsv keys rows by name plus kind. Apply fills each ItemDef's prefix,
 * suffix and spirit groups and returns the owned names it could not find. FindChoice matches an
 * API name against a group's choices. Most tests use the small catalogue from Catalog(), whose
 * rows differ in rank, part and stats.
 */
using HeroesGearSetter;
using Xunit;

public class EnchantCatalogTests
{
    const string Header = "랭크,접두/접미,인챈트명,적용 부위,공격력/마법공격력,공격속도,크리티컬(%),밸런스,기타 효과,패치일";

    /// <summary>
    /// Five rows: four prefixes and one suffix. Only 정교한 fits 보조 장비, and only 신속한 fits 머리 방어구.
    /// </summary>
    static List<EnchantDef> Catalog() => EnchantCatalog.ParseCsv(string.Join("\n",
        Header,
        "5,접두,날카로운,무기,,,3,,,",
        "4,접두,정교한,무기/보조 장비,,,,4,,",
        "5,접두,맹렬한,무기,300,2,,-2,,",
        "4,접두,신속한,머리 방어구,,2,,,,",
        "5,접미,폭풍,무기,,3,-1,,,"));

    [Fact]
    public void ParseCsvReadsColumnsByHeaderName()
    {
        // The columns are reordered, the file starts with a BOM and uses CRLF, and a numeric cell
        // is quoted because it contains a comma. The second row has no name.
        var rows = EnchantCatalog.ParseCsv(
            "\uFEFF인챈트명,밸런스,접두/접미,크리티컬 저항(%),크리티컬(%),적용 부위,공격력/마법공격력,랭크,기타 효과,패치노트 글번호\r\n"
            + "날카로운,-1,접미,5,+3%,무기/보조 장비,\"1,200\",4,빛남,123\r\n"
            + ",1,접두,,,,,,,\r\n");

        // The row with an empty 인챈트명 is skipped, which leaves one row.
        var e = Assert.Single(rows);
        Assert.Equal(("날카로운", "접미", 4), (e.Name, e.Kind, e.Rank));
        // "+3%" reads as 3 and "1,200" as 1200. There is no 공격속도 column, so AtkSpeed is 0.
        Assert.Equal((3.0, -1.0, 1200.0, 0.0), (e.Stats.Crit, e.Stats.Balance, e.Stats.Atk, e.Stats.AtkSpeed));
        // Parts are split on "/" and their spaces are removed, so 보조 장비 becomes 보조장비.
        Assert.Equal(["무기", "보조장비"], e.Parts.Order());
        // The 크리티컬 저항 value and 기타 효과 are joined with " · " into Extra.
        Assert.Equal("크리티컬 저항 5 · 빛남", e.Extra);
    }

    [Fact]
    public void UpsertCsvReplacesTheRowOfTheSameNameAndKind()
    {
        // Starting from an empty string, UpsertCsv writes the header itself.
        var csv = EnchantCatalog.UpsertCsv("", 5, "접두", "별빛", "무기", new StatBlock { Crit = 3 }, "직접 추가");
        csv = EnchantCatalog.UpsertCsv(csv, 4, "접미", "별빛", "반지", new StatBlock { Balance = 2 }, "");
        csv = EnchantCatalog.UpsertCsv(csv, 0, "접두", "별빛", "무기, 보조 장비", new StatBlock { AtkSpeed = -1 }, "");

        Assert.StartsWith("랭크,접두/접미,인챈트명,적용 부위,", csv);
        var rows = EnchantCatalog.ParseCsv(csv);
        // The 별빛 suffix is kept beside the 별빛 prefix. Only the third call, with the same name and
        // kind, replaced a row.
        Assert.Equal(2, rows.Count);
        var suffix = rows.Single(r => r.Kind == "접미");
        Assert.Equal((4, 2.0), (suffix.Rank, suffix.Stats.Balance));
        var prefix = rows.Single(r => r.Kind == "접두");
        // The replacing row takes over completely: Crit 3 from the first call is gone and rank 0
        // is kept.
        Assert.Equal((0, 0.0, -1.0), (prefix.Rank, prefix.Stats.Crit, prefix.Stats.AtkSpeed));
        Assert.Equal(["무기", "보조장비"], prefix.Parts.Order());
        // The date column is filled with the current local date.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), prefix.Date);
    }

    [Fact]
    public void OwnedOnlyOffersOwnedAndCandidateNamesThatAreNotExcluded()
    {
        var sword = new ItemDef
        {
            Name = "검", Slot = "무기",
            OwnedPrefix = ["날카로운", "없는것"], CandPrefix = ["맹렬한", "정교한"], ExPrefix = ["정교한"],
            OwnedSuffix = [],
        };

        // In owned-only mode, owned names come first and then candidates, minus the excluded ones.
        // Owned names missing from the catalogue are reported as "item: name".
        var missing = EnchantCatalog.Apply([sword], Catalog(), ownedOnly: true);

        Assert.Equal(["검: 없는것"], missing);
        // The suffix group is absent because OwnedSuffix is empty and there are no suffix
        // candidates.
        var group = Assert.Single(sword.Options);
        Assert.Equal(EnchantCatalog.PrefixGroup, group.Name);
        Assert.Equal(["날카로운 (5랭크)", "맹렬한 (5랭크)"], group.Choices.Select(c => c.Name));
        Assert.Equal(300, group.Choices[1].Stats.Atk);
    }

    [Fact]
    public void FullModeOffersNoneAndEveryEnchantThatFitsTheSlot()
    {
        var shield = new ItemDef { Name = "방패", Slot = "보조장비", OwnedPrefix = ["날카로운"], OwnedSuffix = [] };
        var helm = new ItemDef { Name = "투구", Slot = "투구" };

        // Called without ownedOnly. The third item is ItemDef.None, and it gains no options and
        // adds nothing to missing.
        var missing = EnchantCatalog.Apply([shield, helm, ItemDef.None("무기")], Catalog());

        Assert.Empty(missing);
        // The owned 날카로운 is a weapon enchant but stays offered; the shield gets no suffix group
        // since only "없음" would be in it.
        var group = Assert.Single(shield.Options);
        Assert.Equal(["없음", "정교한 (4랭크)", "날카로운 (5랭크)"], group.Choices.Select(c => c.Name));
        // The helm gets 신속한 because 머리 방어구 is among the parts of slot 투구. It gets no suffix group,
        // since 폭풍 fits only 무기.
        Assert.Equal(["없음", "신속한 (4랭크)"], Assert.Single(helm.Options).Choices.Select(c => c.Name));
    }

    [Fact]
    public void SpiritGroupOnlyOnNonArmour()
    {
        // 공격력+300 is both owned and excluded, and the exclusion wins.
        var ring = new ItemDef { Name = "반지", Slot = "반지1", Spirit = ["크리티컬 +2.0%", "공격력+300"], CandSpirit = ["밸런스+1", "방어력+100"], ExSpirit = ["공격력+300"] };
        var helm = new ItemDef { Name = "투구", Slot = "투구", Spirit = ["크리티컬+2"],
                                 Options = [new OptionGroup { Name = EnchantCatalog.SpiritGroup, Choices = [new OptionChoice { Name = "크리티컬+2" }] }] };

        // The helm's spirit group is set up beforehand, so the test shows that Apply removes it on
        // an armour slot.
        EnchantCatalog.Apply([ring, helm], Catalog(), ownedOnly: true);

        var spirit = ring.Options.Single(g => g.Name == EnchantCatalog.SpiritGroup).Choices;
        Assert.Equal(["크리티컬 +2.0%", "밸런스+1", "방어력+100"], spirit.Select(c => c.Name));
        // 방어력 is not a tracked stat, so that choice's stats print as "-".
        Assert.Equal((2.0, 1.0, "-"), (spirit[0].Stats.Crit, spirit[1].Stats.Balance, spirit[2].Stats.ToShort()));
        Assert.DoesNotContain(helm.Options, g => g.Name == EnchantCatalog.SpiritGroup);
    }

    [Fact]
    public void FindChoiceMatchesExactThenLongestContainedBaseName()
    {
        var group = new OptionGroup { Choices =
        [
            new OptionChoice { Name = EnchantCatalog.NoneChoice },
            new OptionChoice { Name = "날카로운 (5랭크)" },
            new OptionChoice { Name = "날카로운 칼날 (4랭크)" },
        ] };

        // No choice name equals the API name, so the match falls back to the choice whose name
        // without its rank is contained in it.
        Assert.Equal("날카로운 (5랭크)", EnchantCatalog.FindChoice(group, "날카로운 인챈트 스크롤")?.Name);
        // Both 날카로운 and 날카로운 칼날 are contained in the name, and the longer one is chosen.
        Assert.Equal("날카로운 칼날 (4랭크)", EnchantCatalog.FindChoice(group, "아주 날카로운 칼날")?.Name);
        Assert.Null(EnchantCatalog.FindChoice(group, "무딘"));
        Assert.Null(EnchantCatalog.FindChoice(group, " "));
    }
}
