/*
 * SlotEntry tracks one gear slot: the chosen item among its candidates and a selection per option
 * group, and sums base and selected option stats into Total and Summary. It reports changes
 * through property notifications and its Changed event. ResultRow turns a dungeon and its
 * optimizer result into display strings, and OptionRow is a flat record of strings.
 */
using System.Collections.ObjectModel;

namespace HeroesGearSetter;

public sealed class SlotEntry : Notifier
{
    private ItemDef _item;

    public SlotEntry(string slot, List<ItemDef> candidates)
    {
        Slot = slot;
        Candidates = candidates;
        // Candidates must hold at least one item, because the first one becomes the initial item.
        _item = candidates[0];
        // Each of the item's option groups gets a GroupSelection, which is handed Raise as its
        // callback.
        Groups = new ObservableCollection<GroupSelection>(_item.Options.Select(g => new GroupSelection(g, Raise)));
    }

    public string Slot { get; }
    public List<ItemDef> Candidates { get; }
    public ObservableCollection<GroupSelection> Groups { get; private set; }

    public event Action Changed;

    public ItemDef Item
    {
        get => _item;
        set
        {
            // A null value or the same instance returns early, so the current group selections are
            // not rebuilt and lost.
            if (value is null || ReferenceEquals(value, _item)) return;
            _item = value;
            Groups = new ObservableCollection<GroupSelection>(value.Options.Select(g => new GroupSelection(g, Raise)));
            OnProp(nameof(Item)); OnProp(nameof(Groups));
            Raise();
        }
    }

    /// <summary>
    /// Recomputed on every read: it starts from a clone of the item's base stats and adds the stats
    /// of each selected choice. Groups with no selection add nothing.
    /// </summary>
    public StatBlock Total => Groups.Where(g => g.Selected is not null)
        .Aggregate(Item.Base.Clone(), (t, g) => t + g.Selected.Stats);

    public string Summary => Total.ToShort();

    /// <summary>슬롯 옵션을 직접 선택한다.</summary>
    public void Select(OptionGroup group, OptionChoice choice)
    {
        // A group matches by reference or by name, so a same-named group object from another
        // definition still matches.
        var target = Groups.FirstOrDefault(x => ReferenceEquals(x.Group, group) || x.Group.Name == group.Name);
        // If no choice matches, the current selection stays as it is.
        if (target is not null)
            target.Selected = target.Group.Choices.FirstOrDefault(c => ReferenceEquals(c, choice) || c.Name == choice.Name) ?? target.Selected;
    }

    /// <summary>API 인챈트 이름에 해당하는 선택지를 찾아 슬롯의 해당 그룹에 넣는다.</summary>
    public bool SelectByApi(string groupName, string apiName)
    {
        var target = Groups.FirstOrDefault(x => x.Group.Name == groupName);
        var choice = target is null ? null : EnchantCatalog.FindChoice(target.Group, apiName);
        // Returns false when the group is missing or the catalog finds no choice, and nothing
        // changes.
        if (choice is null) return false;
        target.Selected = choice;
        return true;
    }

    private void Raise() { OnProp(nameof(Summary)); Changed?.Invoke(); }
}

public sealed class ResultRow
{
    public required Dungeon Dungeon { get; init; }
    public required OptimizeResult Result { get; init; }
    public string Name => Dungeon.Name;
    public bool Satisfied => Result.Satisfied;
    public bool HotSpringApplied { get; init; }
    /// <summary>상태 배지 문구: 만족 / 미달 통계(밸·크 부족분) / 후보 없음.</summary>
    public string Status
    {
        get
        {
            if (!Result.Found) return "후보 없음";
            if (Result.Satisfied) return "만족";
            // Only reached when a result exists but is not satisfied. The balance and crit
            // shortfalls are shown only where they are positive, so if both are zero the status is
            // empty.
            double bShort = Optimizer.BalanceShort(Result.Total, Dungeon.Balance);
            double cShort = Optimizer.CritShort(Result.Total, Dungeon.CritCap);
            return string.Join(" ", new[]
            {
                bShort > 0 ? "밸 -" + StatBlock.Num(bShort) : "",
                cShort > 0 ? "크 -" + StatBlock.Num(cShort) : "",
            }.Where(s => s.Length > 0));
        }
    }
    public string Crit => StatBlock.Num(Result.Total.Crit) + " / " + StatBlock.Num(Dungeon.CritCap);
    public string Balance => StatBlock.Num(Result.Total.Balance) + " / " + StatBlock.Num(Dungeon.Balance);
    public string AtkSpeed => StatBlock.Num(Result.Total.AtkSpeed);
    public string Atk => StatBlock.Num(Result.Total.Atk);
}

public sealed record OptionRow(string Group, string Choice, string Crit, string Balance, string AtkSpeed, string Atk);
