/*
 * Defines the data the app reads from its item and dungeon JSON, saves as settings, and builds
 * from equipment API rows. StatBlock is the shared unit: item base stats, option choices, the
 * hot-spring bonus and totals are all four-value blocks, combined with + into new blocks so no
 * input is changed. Items hold option groups of named choices and nullable enchant name lists. A
 * saved loadout refers back to items, option groups and choices by their names only.
 */
using System.Text.Json.Serialization;

namespace HeroesGearSetter;

/// <summary>크리티컬 / 밸런스 / 공격속도 / 공격력 — 옵션값, 보너스 합산에 공통으로 씀</summary>
public sealed class StatBlock
{
    [JsonPropertyName("크리티컬")] public double Crit { get; set; }
    [JsonPropertyName("밸런스")] public double Balance { get; set; }
    [JsonPropertyName("공격속도")] public double AtkSpeed { get; set; }
    [JsonPropertyName("공격력")] public double Atk { get; set; }

    /// <summary>
    /// Both operands must be non-null; the result is a fresh block, so 1 crit + 2.5 crit gives 3.5
    /// while both inputs stay unchanged.
    /// </summary>
    public static StatBlock operator +(StatBlock a, StatBlock b) => new()
    {
        Crit = a.Crit + b.Crit,
        Balance = a.Balance + b.Balance,
        AtkSpeed = a.AtkSpeed + b.AtkSpeed,
        Atk = a.Atk + b.Atk,
    };

    /// <summary>
    /// All four members are doubles, so this copy is complete and later edits to it never reach the
    /// source block.
    /// </summary>
    public StatBlock Clone() => new() { Crit = Crit, Balance = Balance, AtkSpeed = AtkSpeed, Atk = Atk };

    /// <summary>0.13999999999992 같은 부동소수 잔차를 깔끔하게 표시</summary>
    public static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Lists only the non-zero stats, each signed, joined with commas, for example crit 1 and
    /// attack -50 with balance and speed 0 give two entries; all zero gives "-".
    /// </summary>
    public string ToShort()
    {
        List<string> parts = new();

        foreach (var (label, v) in new[] { ("크리", Crit), ("밸런스", Balance), ("공속", AtkSpeed), ("공격력", Atk) })
        {
            // The 1e-9 threshold treats floating residue left by repeated sums as zero, so it is
            // not shown as a stat.
            if (Math.Abs(v) > 1e-9)
            {
                // Positive values get an explicit "+"; negatives already carry "-" from Num.
                parts.Add(label + " " + (v > 0 ? "+" : "") + Num(v));
            }
        }

        return parts.Count == 0 ? "-" : string.Join(", ", parts);
    }

    /// <summary>
    /// Unlike ToShort, always prints all four stats, zeros included.
    /// </summary>
    public override string ToString() =>
        $"크리티컬 {Num(Crit)}   밸런스 {Num(Balance)}   공격속도 {Num(AtkSpeed)}   공격력 {Num(Atk)}";
}

/// <summary>옵션 후보 하나 (이름 + 스텟)</summary>
public sealed class OptionChoice
{
    [JsonPropertyName("이름")] public string Name { get; set; } = "";
    [JsonPropertyName("스텟")] public StatBlock Stats { get; set; } = new();

    /// <summary>
    /// Relies on Stats being non-null; its initializer covers JSON that omits the key.
    /// </summary>
    public override string ToString() => $"{Name} ({Stats.ToShort()})";
}

/// <summary>
/// A named list of choices; SavedSlot records the selection as group name to choice name.
/// </summary>
public sealed class OptionGroup
{
    [JsonPropertyName("그룹")] public string Name { get; set; } = "";
    [JsonPropertyName("선택지")] public List<OptionChoice> Choices { get; set; } = new();
}

/// <summary>장착 슬롯 하나. 기본스텟 + 변경옵션(그룹별 선택지) + 인챈트 보유/후보/제외 목록</summary>
public sealed class ItemDef
{
    [JsonPropertyName("이름")] public string Name { get; set; } = "";
    [JsonPropertyName("슬롯")] public string Slot { get; set; } = "";
    [JsonPropertyName("기본스텟")] public StatBlock Base { get; set; } = new();
    [JsonPropertyName("변경옵션")] public List<OptionGroup> Options { get; set; } = new();
    /// <summary>
    /// Nullable lists stay null when the key is absent from JSON; Pool treats null as an empty
    /// list.
    /// </summary>
    [JsonPropertyName("인챈트부위")]
    public List<string>? EnchantParts { get; set; }
    [JsonPropertyName("접두보유")] public List<string>? OwnedPrefix { get; set; }
    [JsonPropertyName("접미보유")] public List<string>? OwnedSuffix { get; set; }
    [JsonPropertyName("정령작")] public List<string>? Spirit { get; set; }
    [JsonPropertyName("메모")] public string? Note { get; set; }
    [JsonPropertyName("접두후보")] public List<string>? CandPrefix { get; set; }
    [JsonPropertyName("접미후보")] public List<string>? CandSuffix { get; set; }
    [JsonPropertyName("정령작후보")] public List<string>? CandSpirit { get; set; }
    [JsonPropertyName("접두제외")] public List<string>? ExPrefix { get; set; }
    [JsonPropertyName("접미제외")] public List<string>? ExSuffix { get; set; }
    [JsonPropertyName("정령작제외")] public List<string>? ExSpirit { get; set; }

    /// <summary>기본 목록 + 추가 목록을 합쳐 빈 이름과 중복을 뺀 풀</summary>
    public List<string> Pool(List<string>? presets, List<string>? extra) =>
        (presets ?? new List<string>()).Concat(extra ?? new List<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();

    // "(없음)" 자리표시 = 이 슬롯에 장비를 안 낀 상태
    [JsonIgnore] public bool IsNone { get; init; }

    /// <summary>
    /// Slot in brackets, then the name, e.g. slot "Ring" and name "X" give "[Ring] X".
    /// </summary>
    [JsonIgnore] public string Display => $"[{Slot}] {Name}";

    /// <summary>
    /// Has zero base stats and no option groups, so an empty slot adds nothing to a sum.
    /// </summary>
    public static ItemDef None(string slot) => new() { Name = "(없음)", Slot = slot, IsNone = true };

    public override string ToString() => Name;
}

/// <summary>던전 설정 1개 — 이름, 온천 여부, 밸런스, 크리티컬 상한</summary>
public sealed class Dungeon
{
    [JsonPropertyName("던전")] public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a dungeon entry missing this key counts as hot-spring.
    /// </summary>
    [JsonPropertyName("온천")] public bool HotSpring { get; set; } = true;
    [JsonPropertyName("밸런스")] public double Balance { get; set; }
    [JsonPropertyName("크리티컬상한")] public double CritCap { get; set; }
}

/// <summary>온천 추가효과(공격력 +700, 크리티컬 +1)를 한 군데에 모음</summary>
public static class HotSpring
{
    /// <summary>
    /// Builds a new block on every read, so a caller that edits the result does not change the
    /// bonus for later reads.
    /// </summary>
    public static StatBlock Stats => new() { Atk = 700, Crit = 1 };
}

/// <summary>장비 1슬롯 저장 정보 — 아이템 이름 + 변경옵션 그룹별(그룹 이름 -> 선택지 이름) 선택</summary>
public sealed class SavedSlot
{
    public string Item { get; set; } = "";
    /// <summary>
    /// Matching is by name, so renaming a group or choice in the item data leaves an old saved
    /// entry unmatched.
    /// </summary>
    public Dictionary<string, string> Choices { get; set; } = new();
}

public sealed class AppSettings
{
    public string ApiKey { get; set; } = "";
    public bool SaveApiKey { get; set; }
    public StatBlock? BonusStats { get; set; }
    /// <summary>
    /// NexonApi.GetAsync trims slashes where this joins a path, so either side may carry one.
    /// </summary>
    public string BaseUrl { get; set; } = "https://open.api.nexon.com";
    /// <summary>{name} 자리에 캐릭터 이름이 들어간다</summary>
    public string IdPath { get; set; } = "heroes/v2/id?character_name={name}";
    /// <summary>
    /// "{ocid}" is replaced with the escaped ocid; "{name}" in IdPath works the same way.
    /// </summary>
    public string EquipPath { get; set; } = "heroes/v2/character/item-equipment?ocid={ocid}";
    public string StatPath { get; set; } = "heroes/v2/character/stat?ocid={ocid}";
    public string LastCharacter { get; set; } = "";
    public StatBlock BaseStats { get; set; } = new();
    public StatBlock? MaxStats { get; set; }
    public bool MaxIncludesHotSpring { get; set; } = true;
    public bool HotSpring { get; set; } = true;
    public List<string> CustomSpirits { get; set; } = new();

    public bool OnlyEquipped { get; set; } = true;
    public bool OwnedEnchantOnly { get; set; } = true;
    /// <summary>슬롯 이름 → 저장된 아이템 + 그룹별 선택지</summary>
    public Dictionary<string, SavedSlot> Loadout { get; set; } = new();
}

/// <summary>API에서 읽은 장착 1칸 + 앱 슬롯에 매칭된 아이템 정보</summary>
public sealed class ApiEquipRow
{
    public string Slot { get; set; } = "";
    public string Name { get; set; } = "";
    public string Matched { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Spirit { get; set; } = "";   // 정령작
    /// <summary>
    /// Null when Match found no item for the row.
    /// </summary>
    public ItemDef? Item { get; set; }
}
