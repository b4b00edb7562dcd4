/*
 * Checks that Optimizer.Run picks one choice per option group. It first meets the balance cap,
 * then the crit cap, then takes the most speed, and reports any shortfall in ResultRow.Status. The
 * fixture has 3 × 3 × 2 = 18 combinations over a base of balance 70 and crit 10.
 */
using HeroesGearSetter;
using Xunit;

public class OptimizerTests
{
    static OptionGroup Group(string name, params (string Name, StatBlock Stats)[] choices)
        => new() { Name = name, Choices = choices.Select(c => new OptionChoice { Name = c.Name, Stats = c.Stats }).ToList() };

    static List<(string, IReadOnlyList<ItemDef>)> Slots() =>
    [
        ("무기", [new ItemDef { Name = "검", Slot = "무기", Options =
        [
            Group("인챈트 접두", ("밸+10", new() { Balance = 10 }), ("크+5", new() { Crit = 5 }), ("공속+4", new() { AtkSpeed = 4 })),
            Group("인챈트 접미", ("밸+10", new() { Balance = 10 }), ("공속+6", new() { AtkSpeed = 6 }), ("크+5", new() { Crit = 5 })),
        ] }]),
        ("반지", [new ItemDef { Name = "은반지", Slot = "반지", Options =
        [
            Group("정령작", ("크+5", new() { Crit = 5 }), ("공속+3", new() { AtkSpeed = 3 })),
        ] }]),
    ];

    static ResultRow Run(double balance, double crit) => new()
    {
        Dungeon = new Dungeon { Name = "d", Balance = balance, CritCap = crit },
        Result = Optimizer.Run(new StatBlock { Crit = 10, Balance = 70 }, Slots(), balance, crit),
    };

    [Fact]
    public void MeetsBalanceAndCritThenTakesMostSpeed()
    {
        // Reaching balance 80 needs one 밸+10, and reaching crit 15 needs one 크+5. 밸+10 with 공속+6
        // gives speed 6, while 공속+4 with 밸+10 gives only 4.
        var row = Run(80, 15);

        // 공속+4 / 공속+6 would give speed 10 but miss balance; of the picks that meet both caps,
        // 밸+10 / 공속+6 / 크+5 has the most speed.
        Assert.True(row.Satisfied);
        Assert.Equal("만족", row.Status);
        Assert.Equal(6, row.Result.Total.AtkSpeed);
        Assert.Equal(80, row.Result.Total.Balance);
        Assert.Equal(15, row.Result.Total.Crit);
        var lines = Optimizer.Describe(row.Result.Picks).Split(Environment.NewLine);
        Assert.Equal(["무기     검  →  인챈트 접두: 밸+10 / 인챈트 접미: 공속+6", "반지     은반지  →  정령작: 크+5"], lines);
    }

    [Fact]
    public void UnmeetableCapsFillBalanceFirstAndReportTheShortfall()
    {
        // Both 밸+10 picks reach balance 90, leaving only the ring's 크+5 for crit 15. That is short
        // by 10 and 15, even though crit alone could have reached 25.
        var row = Run(100, 30);

        Assert.True(row.Result.Found);
        Assert.False(row.Satisfied);
        Assert.Equal(90, row.Result.Total.Balance);
        Assert.Equal(15, row.Result.Total.Crit);
        Assert.Equal("밸 -10 크 -15", row.Status);
    }
}
