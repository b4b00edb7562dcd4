using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace HeroesGearSetter;

/// <summary>
/// Display model for the preset board — the optimizer's result laid out the same way
/// the game's board is. Kind order is fixed: spirit, then prefix, then suffix.
/// </summary>
public sealed class BoardRow
{
    public string Slot { get; init; } = "";
    public string ItemName { get; init; } = "";
    public ImageSource? Icon { get; init; }
    public bool HasIcon => Icon != null;

    public PresetCell S1 { get; init; } = new();
    public PresetCell S2 { get; init; } = new();
    public PresetCell P1 { get; init; } = new();
    public PresetCell P2 { get; init; } = new();
    public PresetCell X1 { get; init; } = new();
    public PresetCell X2 { get; init; } = new();

    /// <summary>변경 칸 수 — 0 이면 이 아이템은 안 건드린다.</summary>
    public int ChangeCount => new[] { S1, S2, P1, P2, X1, X2 }.Count(c => c.Changed);
    public string ChangeText => ChangeCount == 0 ? "" : $"변경 {ChangeCount}";

    public string Summary { get; set; } = "";
}

/// <summary>Builds the preset board rows from the picks and the currently applied values.</summary>
public static class SlotBoard
{
    public const string Spirit = "spirit";
    public const string Prefix = "prefix";
    public const string Suffix = "suffix";

    /// <summary>종류에 맞는 옵션 그룹 이름.</summary>
    public static string GroupOf(string kind) => kind == Spirit ? "정령작" : kind == Prefix ? "인챈트 접두" : "인챈트 접미";

    public static List<BoardRow> Build(
        IEnumerable<(string Slot, ItemDef Item)> slots,
        IReadOnlyDictionary<string, Dictionary<string, string>> picks,
        IReadOnlyDictionary<string, Dictionary<string, string>> current,
        Func<string, string, bool>? isKnown = null)
    {
        var rows = new List<BoardRow>();

        foreach (var (slot, item) in slots)
        {
            if (item.IsNone) continue;

            // A missing slot leaves pk or cur null, and the local lookups then return null.
            picks.TryGetValue(slot, out var pk);
            current.TryGetValue(slot, out var cur);
            bool Has(string gr) => item.Options.Any(t => t.Name == gr);
            string? Chosen(string gr) => pk != null && pk.TryGetValue(gr, out var v) ? v : null;
            string? CurScan(string gr) => cur != null && cur.TryGetValue(gr, out var v) ? v : null;

            // An EnchantParts list, when present, overrides the catalog parts for the slot, even
            // when that list is empty.
            bool live = item.EnchantParts != null ? item.EnchantParts.Count > 0 : EnchantCatalog.PartsOfSlot(item.Slot).Count > 0;
            var (s1, s2) = Pair(slot, Spirit, item.Spirit, !EnchantCatalog.IsArmor(item) && (item.Spirit != null || Has("정령작")), Chosen("정령작"), CurScan("정령작"), null);
            var (p1, p2) = Pair(slot, Prefix, item.OwnedPrefix, live || Has("인챈트 접두") || item.OwnedPrefix is { Count: > 0 }, Chosen("인챈트 접두"), CurScan("인챈트 접두"), isKnown);
            var (x1, x2) = Pair(slot, Suffix, item.OwnedSuffix, live || Has("인챈트 접미") || item.OwnedSuffix is { Count: > 0 }, Chosen("인챈트 접미"), CurScan("인챈트 접미"), isKnown);

            // A row is dropped only when all three kinds are unavailable. Checking the first cell
            // of each pair is enough, since Empty is always set on both cells together.
            if (new[] { s1, p1, x1 }.All(c => c.State == "Empty")) continue;

            rows.Add(new BoardRow
            {
                Slot = slot,
                ItemName = item.Name,
                Icon = LoadIcon(slot),
                S1 = s1,
                S2 = s2,
                P1 = p1,
                P2 = p2,
                X1 = x1,
                X2 = x2,
            });
        }

        return rows;
    }

    /// <summary>
    /// One enchant kind's pair of preset cells.
    /// 고른 값은 프리셋 두 칸 가운데 하나다. 저장된 값이 두 칸 밖이면(기준을 직접 넣은 경우)
    /// 첫 칸이 비어 있으면 첫 칸에, 아니면 둘째 칸에 보여 준다.
    /// 붙은 값: 인챈트는 기준 이름으로 바꾸고, 정령작은 그대로 둔다.
    /// </summary>
    static (PresetCell A, PresetCell B) Pair(string slot, string kind, List<string>? presets,
                                             bool available, string? chosen, string? current, Func<string, string, bool>? isKnown)
    {
        if (!available)
            return (new PresetCell { Text = "-", State = "Empty", Slot = slot, Kind = kind, Index = 0 },
                    new PresetCell { Text = "-", State = "Empty", Slot = slot, Kind = kind, Index = 1 });

        // Only the first two presets are used, and null names become empty so the blank check
        // below treats them as locked.
        var names = (presets ?? new List<string>()).Take(2).Select(n => n ?? "").ToList();
        // "없음" counts the same as no pick. An enchant pick is reduced to its base name before it
        // is matched against the presets, while a spirit pick is matched as it is.
        string? chosenBase = chosen == null || chosen == "없음" ? null
                           : kind == Spirit ? chosen : EnchantCatalog.BaseName(chosen);
        // Changed is only flagged when both a pick and a current value exist and they differ.
        bool changedAny = chosen != null && current != null && chosen != current;
        // Empty names never match. If a base name appears in both presets, the first one is taken.
        int matched = chosenBase == null ? -1 : names.FindIndex(n => n.Length > 0 && n == chosenBase);

        var cells = new PresetCell[2];
        for (int i = 0; i < 2; i++)
        {
            if (i >= names.Count || names[i].Trim().Length == 0)
            {
                cells[i] = new PresetCell { Text = "\uE72E", State = "Locked", Slot = slot, Kind = kind, Index = i };
                continue;
            }
            cells[i] = new PresetCell
            {
                Text = Short(names[i]),
                Value = names[i],
                State = i == matched ? "On" : "Off",
                Changed = i == matched && changedAny,
                Slot = slot,
                Kind = kind,
                Index = i,
                Unknown = isKnown != null && !isKnown(kind, names[i]),
            };
        }
        if (chosenBase != null && matched < 0)
        {
            // The new cell goes into the first cell when that cell is locked, and otherwise it
            // replaces the second cell even if that cell holds a preset.
            int i = cells[0].State == "Locked" ? 0 : 1;
            cells[i] = new PresetCell
            {
                Text = chosenBase + " (새로)",
                Value = chosenBase,
                State = "New",
                Changed = true,
                Slot = slot,
                Kind = kind,
                Index = i,
            };
        }
        return (cells[0], cells[1]);
    }

    static string Short(string s) => s.Replace("크리티컬 저항", "크리 저항").Replace("크리티컬 확률", "크리티컬");

    public static ImageSource? LoadIcon(string slot)
    {
        // Extensions are tried in this order, and the first file that loads is used.
        foreach (var ext in new[] { ".png", ".jpg", ".webp" })
        {
            var p = System.IO.Path.Combine(DataStore.Dir, "icons", slot + ext);
            if (!System.IO.File.Exists(p)) continue;
            try
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file at EndInit, and Freeze lets the image be used across
                // threads.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(p);
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                // Corrupt or truncated files must not break the board.
            }
        }
        return null;
    }
}

/// <summary>
/// One preset cell of the board. State:
///   On     — this preset is the pick
///   Off    — this preset is not the pick
///   New    — the pick is not among the presets
///   Locked — an empty preset slot
///   Empty  — this item has no such kind
/// </summary>
public sealed class PresetCell
{
    public string Text { get; init; } = "";
    public string State { get; init; } = "Off";
    public bool Changed { get; init; }
    public string Slot { get; init; } = "";
    /// <summary>spirit / prefix / suffix</summary>
    public string Kind { get; init; } = "";
    public int Index { get; init; }
    /// <summary>프리셋에 적힌 원래 이름 (Text 는 줄인 이름)</summary>
    public string Value { get; init; } = "";
    /// <summary>isKnown 이 모르는 값이면 true</summary>
    public bool Unknown { get; init; }
}

/// <summary>
/// One kind cell of the setup board: its candidate rows and whether the kind is missing.
/// </summary>
public sealed class KindCell
{
    public string Slot { get; init; } = "";
    public string Kind { get; init; } = "";
    public List<CandRow> Rows { get; init; } = new();
    public bool Missing { get; init; }
}

public sealed class SetupRow : Notifier
{
    public string Slot { get; init; } = "";
    public string ItemName { get; init; } = "";
    public KindCell Spirit { get; init; } = new();
    public KindCell Prefix { get; init; } = new();
    public KindCell Suffix { get; init; } = new();
    public ImageSource? Icon { get; init; }
    public string Summary { get; init; } = "";
}

/// <summary>
/// 후보 행 하나 — 값과 체크를 들고, 바뀌면 알린다.
/// </summary>
public sealed class CandRow : Notifier
{
    /// <summary>프리셋에서 온 행은 지울 수 없다(값·체크만 고침)</summary>
    public bool IsPreset { get; init; }

    public bool IsEmpty => _value.Length == 0;
    public bool Removable => !IsPreset;

    /// <summary>행 옆 번호표 — 프리셋은 1·2, 직접 넣은 것은 +</summary>
    public string Label => IsPreset ? $"{Index + 1}" : "+";
    public string Tip => IsPreset ? $"게임 프리셋 {Index + 1}번" : "직접 넣은 후보";

    private string _value = "";
    private bool _checked;

    /// <summary>프리셋 번호 (0부터)</summary>
    public int Index { get; init; }
    public bool Active { get; init; }
    public bool Unknown { get; init; }

    public string Slot { get; init; } = "";
    public string Kind { get; init; } = "";
    /// <summary>이 종류의 목록</summary>
    public List<DropItem> Options { get; init; } = new();

    /// <summary>값 바뀜 (이전 값, 새 값) — Init 뒤에만, 안 바뀌었으면 안 부른다</summary>
    public Action<CandRow, string, string>? ValueChanged { get; init; }
    /// <summary>체크 바뀜</summary>
    public Action<CandRow>? Toggled { get; init; }

    public string Value
    {
        get => _value;
        set
        {
            value ??= "";
            // Assigning the same value raises nothing. Null is stored as empty.
            if (_value == value) return;
            var old = _value;
            _value = value;
            OnProp(nameof(Value));
            // Callbacks fire only after Init, so the values set while building a row do not report
            // changes.
            if (_ready) ValueChanged?.Invoke(this, old, value);
        }
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            OnProp(nameof(Checked));
            if (_ready) Toggled?.Invoke(this);
        }
    }

    public CandRow Init(string value, bool isChecked)
    {
        // Init sets the fields directly, without raising PropertyChanged or the callbacks.
        _value = value ?? "";
        _checked = isChecked;
        _ready = true;
        return this;
    }

    private bool _ready;
}

/// <summary>
/// One option group with its selected choice; the first choice is selected at start.
/// </summary>
public sealed class GroupSelection : Notifier
{
    private OptionChoice? _selected;
    private readonly Action _changed;

    public GroupSelection(OptionGroup group, Action changed)
    {
        Group = group;
        _changed = changed;
        // If the group has no choices, Selected starts as null.
        _selected = group.Choices.FirstOrDefault();
    }

    public OptionGroup Group { get; }

    public OptionChoice? Selected
    {
        get => _selected;
        set
        {
            // The check uses reference identity, so an equal but different choice instance still
            // counts as a change and calls _changed.
            if (ReferenceEquals(value, _selected)) return;
            _selected = value;
            OnProp(nameof(Selected));
            _changed();
        }
    }
}
