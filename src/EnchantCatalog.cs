/*
 * Parses an enchant CSV table into EnchantDef records, writes single entries back into that CSV
 * text, and turns the records into per-item option groups for dropdowns. ParseCsv and UpsertCsv
 * share SplitCsv and find columns by header prefix rather than by position, so reordered or extra
 * columns still work. Apply uses the parsed list: each item's parts (explicit EnchantParts or
 * PartsOfSlot) are matched against the part sets PartsOfTarget built from each row's target text,
 * then prefix, suffix and, for non-armor items, spirit groups are added. FindChoice and BaseName
 * later match outside names against the choice names Apply produced.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace HeroesGearSetter;

/// <summary>
/// data/enchants.csv(패치노트의 인챈트 표) → 아이템별 인챈 옵션 그룹(드롭다운).
///
/// 접두/접미는 아이템 부위에 맞는 인챈트를 선택지로 둔다. ownedOnly면 보유 인챈트만
/// 선택지로 두고, 카탈로그에서 찾지 못한 보유 이름은 목록으로 돌려준다.
/// 정령작은 방어구가 아닌 아이템에 보유·후보 문구로 붙인다.
/// </summary>
public static class EnchantCatalog
{
    public const string PrefixGroup = "인챈트 접두";
    public const string SuffixGroup = "인챈트 접미";
    public const string NoneChoice = "없음";
    public const string SpiritGroup = "정령작";
    /// <summary>정령작 문구의 모양: 스탯 이름, 부호 붙은 값, 끝의 %는 있어도 된다.</summary>
    public const string SpiritPattern = @"^(.+?)\s*([+-]\s*[\d.,]+)\s*%?$";

    public static List<EnchantDef> ParseCsv(string text)
    {
        // CRLF is normalised and whitespace-only lines are dropped, so the first non-blank line is
        // always taken as the header.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0)
            return [];
        // The BOM is stripped only for header parsing so the first column's prefix can still
        // match.
        var head = SplitCsv(lines[0].TrimStart('\uFEFF'));

        // Returns the first header whose trimmed text starts with the prefix (ordinal), or -1;
        // prefix matching lets a header such as "공격력/마법공격력" match "공격력" and "접두/접미" match "접두".
        int Col(string prefix) =>
            head.FindIndex(en => en.Trim().StartsWith(prefix, StringComparison.Ordinal));

        int colRank = Col("랭크"),
            colKind = Col("접두"),
            colName = Col("인챈트명"),
            colTargets = Col("적용 부위"),
            colAtk = Col("공격력"),
            colAtkSpeed = Col("공격속도"),
            colCrit = Col("크리티컬("),
            colBalance = Col("밸런스"),
            colEtc = Col("기타"),
            colPatch = Col("패치일");
        // The looser prefix takes the first header that starts with that word.
        if (colCrit < 0)
            colCrit = Col("크리티컬"); // "크리티컬(%)"의 인코딩 변형 대비
        // Only the name and kind columns are required; any other missing column stays -1, reads as
        // "" through Get, and so gives a zero stat or empty text.
        if (colName < 0 || colKind < 0)
            throw new InvalidDataException("enchants.csv 머리글에 \"인챈트명\", \"접두/접미\" 칸이 필요합니다.");
        // A -1 in this set is harmless because the extra-column loop below starts at 0.
        var fixedCols = new HashSet<int> { colRank, colKind, colName, colTargets, colAtk, colAtkSpeed, colCrit, colBalance, colEtc, colPatch };
        var result = new List<EnchantDef>();
        foreach (var l in lines.Skip(1))
        {
            var f = SplitCsv(l);
            // Short rows read missing cells as "" instead of throwing.
            string Get(int col) => col >= 0 && col < f.Count ? f[col].Trim() : "";
            var name = Get(colName);
            if (name.Length == 0)
                continue;
            // 기타 = 알려진 칸 외의 기입값 전부(글번호 칸 제외) + 전용 기타 칸
            var extra = new List<string>();
            // Example: a header "방어력" with cell "+30" adds "방어력 +30"; a header ending in "(%)"
            // loses that suffix in the label.
            for (var col = 0; col < head.Count; col++)
            {
                if (fixedCols.Contains(col))
                    continue;
                if (Get(col).Length == 0)
                    continue;
                if (head[col].Contains("글번호"))
                    continue;
                extra.Add(head[col].Replace("(%)", "") + " " + Get(col));
            }
            // Extra pieces are joined with " · ", and the dedicated etc column always comes last.
            var extraText = string.Join(" · ", extra.Concat(Get(colEtc).Length > 0 ? [Get(colEtc)] : []));
            var target = Get(colTargets);
            // A non-integer rank becomes 0; Parts is derived from the target text here so Apply
            // can overlap it with an item's parts.
            result.Add(new EnchantDef {
                Rank = int.TryParse(Get(colRank), out var r) ? r : 0,
                Kind = Get(colKind),
                Name = name,
                Target = target,
                Stats = new StatBlock { Crit = Num(Get(colCrit)), Balance = Num(Get(colBalance)), AtkSpeed = Num(Get(colAtkSpeed)), Atk = Num(Get(colAtk)) },
                Extra = extraText,
                Date = Get(colPatch),
                Parts = PartsOfTarget(target),
            });
        }
        return result;
    }

    /// <summary>
    /// Thousands commas and percent signs are removed before an invariant parse, so "+1,400%" gives
    /// 1400; empty or unparsable text gives 0, which is indistinguishable from a real zero.
    /// </summary>
    static double Num(string s) =>
        // "+140%"·"+24" → 값
        double.TryParse(s.Replace(",", "").Replace("%", ""),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Example: a,"b,""c""",d splits into a, b,"c" and d; an empty line gives one empty field and a
    /// trailing comma gives a final empty field.
    /// </summary>
    static List<string> SplitCsv(string line)
    {
        // 따옴표 감싸기 + "" 이스케이프
        var fields = new List<string>(); var cur = new System.Text.StringBuilder(); var quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field is one literal quote; a single quote
                // closes the field.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field is added even when empty, so the field count is always commas outside
        // quotes plus one.
        fields.Add(cur.ToString());
        return fields;
    }

    /// <summary>enchants.csv에 항목을 추가하거나(없는 인챈트명) 덮어쓴(있는 인챈트명) 전체 텍스트.
    /// stats는 0이 아닌 칸만 채우고 0은 비운다. 패치일은 오늘 날짜(yyyy-MM-dd).</summary>
    public static string UpsertCsv(string csv, int rank, string kind, string name, string target, StatBlock stats, string note)
    {
        // 칸 이동·삭제 후에도 안전하도록 머리글 기준으로 읽고 쓴다.
        // 행을 머리글 칸 수만큼 ""로 만들어 이름으로 찾은 칸만 채운다.
        static string Cell(double v) => Math.Abs(v) < 1e-9 ? "" : StatBlock.Num(v);
        // Trailing newlines are trimmed first so no empty final row is produced; empty input
        // leaves one blank line, caught just below.
        var lines = csv.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        if (lines.Count == 0 || lines[0].Trim().Length == 0)
            lines = ["랭크,접두/접미,인챈트명,적용 부위,공격력/마법공격력,공격속도,크리티컬(%),밸런스,크리티컬 저항(%),방어력,생명력,스태미나,추가피해,기타 효과,패치일,패치노트 글번호"];
        var head = SplitCsv(lines[0].TrimStart('\uFEFF'));

        int Col(string prefix) => head.FindIndex(h => h.Trim().StartsWith(prefix, StringComparison.Ordinal));

        // If either column is missing its index is -1, ElementAtOrDefault yields null, and no row
        // is removed.
        int cName = Col("인챈트명"), cKind = Col("접두");
        // 같은 정체성(인챈트명·접두/접미) 행은 제거
        lines = lines.Take(1).Concat(lines.Skip(1).Where(l =>
        {
            var f = SplitCsv(l);
            // A row is kept unless both trimmed name and kind equal the new ones, so an update
            // deletes the old row and the new one is appended at the end.
            return f.ElementAtOrDefault(cName)?.Trim() != name || f.ElementAtOrDefault(cKind)?.Trim() != kind;
        })).ToList();
        // Commas in values become spaces because the row is joined without quoting; a comma would
        // otherwise shift every later column.
        var row = Enumerable.Repeat("", head.Count).ToArray();
        void Set(string prefix, string v)
        {
            var col = Col(prefix);
            if (col >= 0) row[col] = v.Replace(",", " ");
        }

        // A rank of 0 or less is left blank.
        Set("랭크", rank > 0 ? rank.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        Set("접두", kind);
        Set("인챈트명", name);
        Set("적용 부위", target);
        Set("공격력", Cell(stats.Atk));
        Set("공격속도", Cell(stats.AtkSpeed));
        // Mirrors ParseCsv's choice of critical column so a written value is read back from the
        // same column.
        if (Col("크리티컬(") >= 0) Set("크리티컬(", Cell(stats.Crit)); else Set("크리티컬", Cell(stats.Crit));
        Set("밸런스", Cell(stats.Balance));
        Set("기타", note);
        // Uses the local clock's date.
        Set("패치일", DateTime.Now.ToString("yyyy-MM-dd"));
        lines.Add(string.Join(",", row));
        // Output always uses CRLF with a trailing CRLF; the header line keeps any BOM it had.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>적용 부위 문구 → 아이템 부위(보조장비·무기·머리·가슴·다리·손·발·반지·벨트·브로치·아티팩트·로드·액세서리).
    /// 방패·실드·캐스틀릿·수호부·그랜드타지·보조 장비 등은 보조장비로 묶는다.</summary>
    public static HashSet<string> PartsOfTarget(string t)
    {
        // Every test runs, so one target can yield several parts, e.g. "무기/반지" gives 무기 and 반지.
        var s = new HashSet<string>();
        // Any of these supporting-equipment words maps to the single part 보조장비.
        if (new[] { "방패", "캐스틀릿", "수호부", "그랜드타지", "보조 장비", "보조장비", "밀레시안의 서", "실드" }.Any(t.Contains))
            s.Add("보조장비");
        if (t.Contains("무기"))
            s.Add("무기");
        if (t.Contains("머리"))
            s.Add("머리");
        if (t.Contains("가슴"))
            s.Add("가슴");
        if (t.Contains("다리"))
            s.Add("다리");
        if (t.Contains("손"))
            s.Add("손");
        // "발" only counts after "/" or before "," or as "발 방어구", not as a bare substring.
        if (t.Contains("발 방어구") || t.Contains("/발") || t.Contains("발,"))
            s.Add("발");
        if (t.Contains("반지"))
            s.Add("반지");
        if (t.Contains("벨트"))
            s.Add("벨트");
        if (t.Contains("브로치"))
            s.Add("브로치");
        if (t.Contains("아티팩트"))
            s.Add("아티팩트");
        if (t.Contains("로드"))
            s.Add("로드");
        if (t.Contains("액세서리"))
            s.Add("액세서리");
        return s;
    }

    /// <summary>아이템 슬롯명 → 인챈트 부위. 보조 슬롯(방패/캐스틀릿/수호부/그랜드타지)은
    /// 보조장비, 반지·벨트·브로치는 액세서리 행에도 함께 매칭. 모르는 슬롯은 빈 집합.</summary>
    public static HashSet<string> PartsOfSlot(string slot)
    {
        // Spaces are removed so "발 방어구" matches "발방어구".
        var c = slot.Replace(" ", "");
        // The first matching test wins, so order matters: a slot containing both "보조" and "무기"
        // becomes 보조장비, and "장신구" maps to 브로치.
        string? part = new[] { "보조", "방패", "캐스틀릿", "수호부", "그랜드타지" }.Any(c.Contains) ? "보조장비"
            : c.Contains("무기") ? "무기"
            : c.Contains("투구") || c.Contains("머리") ? "머리"
            : c.Contains("상의") || c.Contains("가슴") ? "가슴"
            : c.Contains("하의") || c.Contains("다리") ? "다리"
            : c.Contains("장갑") || c.Contains("손") ? "손"
            : c.Contains("신발") || c.Contains("부츠") || c == "발" || c.Contains("발방어구") ? "발"
            : c.Contains("반지") ? "반지"
            : c.Contains("벨트") || c.Contains("허리띠") ? "벨트"
            : c.Contains("브로치") || c.Contains("장신구") ? "브로치"
            : c.Contains("아티팩트") ? "아티팩트"
            : c.Contains("로드") ? "로드"
            : new[] { "귀걸이", "목걸이", "액세서리" }.Any(c.Contains) ? "액세서리"
            : null;
        if (part == null)
            return [];
        // Example: "반지" gives {반지, 액세서리}, so enchants whose target names only 액세서리 also overlap
        // rings, belts and brooches.
        return part is "반지" or "벨트" or "브로치" ? [part, "액세서리"]
            : [part];
    }

    /// <summary>정령작 문구(예 "크리티컬 +2.0%", "공격력 +300") → 선택지.
    /// 크리티컬·밸런스·공격속도·공격력 문구는 그에 맞는 칸에 두고,
    /// 그렇지 않으면 스탯 없이 이름만 둔다.</summary>
    public static OptionChoice ParseSpirit(string text)
    {
        // The name is matched lazily and a sign is required: "크리티컬 +2.0%" gives name "크리티컬" and
        // value 2.0, while "공격력 300" does not match and keeps zero stats.
        var m = Regex.Match(text.Trim(), SpiritPattern);
        var s = new StatBlock();
        if (m.Success)
        {
            var v = Num(m.Groups[2].Value.Replace(" ", ""));
            // Spaces are removed so "크리티컬 확률" hits the second label; unrecognised names leave the
            // stats at zero.
            switch (m.Groups[1].Value.Replace(" ", ""))
            {
                case "크리티컬" or "크리티컬확률":
                    s.Crit = v;
                    break;
                case "밸런스":
                    s.Balance = v;
                    break;
                case "공격속도":
                    s.AtkSpeed = v;
                    break;
                case "공격력":
                    s.Atk = v;
                    break;
            }
        }
        return new OptionChoice { Name = text.Trim(), Stats = s };
    }

    /// <summary>부위에 맞는 카탈로그에서 인챈트 그룹을 조립한다. ownedOnly면 보유 인챈트만
    /// 선택지로 둔다. 카탈로그에서 찾지 못한 보유 이름은 "아이템: 이름"으로 모아 돌려준다.</summary>
    public static List<string> Apply(IEnumerable<ItemDef> items, IReadOnlyList<EnchantDef> enchants, bool ownedOnly = false)
    {
        var unmatched = new List<string>();
        foreach (var item in items)
        {
            if (item.IsNone)
                continue;
            // Explicit EnchantParts override the slot; an unknown slot gives an empty set, so only
            // candidate lists can trigger groups.
            var parts = item.EnchantParts != null ? item.EnchantParts.ToHashSet() : PartsOfSlot(item.Slot);
            if (parts.Count > 0 || item.CandPrefix is {Count: > 0} || item.CandSuffix is {Count: > 0})
            {
                (string kind, string group, List<string>? owned, List<string>? cand, List<string>? ex)[] sides =
                [
                    ("접두", PrefixGroup, item.OwnedPrefix, item.CandPrefix, item.ExPrefix),
                    ("접미", SuffixGroup, item.OwnedSuffix, item.CandSuffix, item.ExSuffix),
                ];
                foreach (var (kind, group, owned, cand, ex) in sides)
                {
                    // An existing group of that name is left untouched, so repeated Apply calls
                    // never duplicate or overwrite it.
                    if (item.Options.Any(g => g.Name == group))
                        continue;
                    var g = new OptionGroup {Name = group};
                    // Separates "no lists given" from "lists given but empty": in ownedOnly mode
                    // without lists the full catalog is still offered.
                    var hasPool = owned != null || cand != null;
                    var pool = item.Pool(owned, cand).Where(n => ex == null || !ex.Contains(n)).ToList();
                    if (ownedOnly && hasPool)
                    {
                        foreach (var name in pool)
                        {
                            // Prefers a row of the same kind, then any kind; names with no row are
                            // reported as "item: name" and get no choice.
                            var e = enchants.FirstOrDefault(x => x.Name == name && x.Kind == kind)
                                    ?? enchants.FirstOrDefault(x => x.Name == name);
                            if (e is null) { unmatched.Add(item.Name + ": " + name); continue; }
                            g.Choices.Add(new OptionChoice{Name = e.ChoiceName, Stats = e.Stats.Clone()});
                        }
                    }
                    else
                    {
                        // In catalog mode 없음 is always the first choice.
                        g.Choices.Add(new OptionChoice {Name = NoneChoice});
                        g.Choices.AddRange(enchants.Where(e => e.Kind == kind && e.Parts.Overlaps(parts))
                            .OrderBy(e => e.Rank).ThenBy(e => e.Name, StringComparer.Ordinal)
                            .Select(e => new OptionChoice{Name = e.ChoiceName, Stats = e.Stats.Clone()}));
                        // Pool enchants of this kind whose target does not overlap the parts are
                        // appended if missing; pool names absent from the catalog are skipped
                        // silently here.
                        foreach (var name in pool)
                        {
                            var e = enchants.FirstOrDefault(x => x.Name == name && x.Kind == kind);
                            if (e is not null && g.Choices.All(c => c.Name != e.ChoiceName))
                                g.Choices.Add(new OptionChoice{Name = e.ChoiceName, Stats = e.Stats.Clone()});
                        }
                    }
                    // 선택지가 없으면(일반 모드는 "없음"만 있으면) 그룹을 붙이지 않는다
                    if (g.Choices.Count > (ownedOnly && hasPool ? 0 : 1))
                        item.Options.Add(g);
                }
            }
            // 정령작 — 방어구 부위에는 두지 않는다
            if (IsArmor(item))
                item.Options.RemoveAll(g => g.Name == SpiritGroup);
            else
            {
                // Exclusions are applied before the group is built.
                var spirit = item.Pool(item.Spirit, item.CandSpirit).Where(s => item.ExSpirit == null || !item.ExSpirit.Contains(s)).ToList();
                // The spirit group is replaced only when lists were given; if every entry was
                // excluded the old group is removed and nothing added.
                if (item.Spirit != null || item.CandSpirit != null)
                {
                    item.Options.RemoveAll(g => g.Name == SpiritGroup);
                    if (spirit.Count > 0)
                        item.Options.Add(new OptionGroup {
                            Name = SpiritGroup,
                            Choices = spirit.Select(ParseSpirit).ToList()});
                }
            }
        }
        return unmatched;
    }

    /// <summary>방어구 부위(머리·가슴·다리·손·발). 방어구에는 정령작 그룹을 두지 않는다.</summary>
    static readonly HashSet<string> ArmorParts = ["머리", "가슴", "다리", "손", "발"];
    /// <summary>
    /// Uses the same part resolution as Apply, so any overlap with the five armor parts counts.
    /// </summary>
    public static bool IsArmor(ItemDef item) =>
        (item.EnchantParts?.ToHashSet() ?? PartsOfSlot(item.Slot)).Overlaps(ArmorParts);

    /// <summary>계산기 apiName으로 선택지 찾기(정확 → 포함). 못 찾으면 null.</summary>
    public static OptionChoice? FindChoice(OptionGroup group, string? apiName)
    {
        if (string.IsNullOrWhiteSpace(apiName))
            return null;
        // The longer phrase is removed first, e.g. "궁극의 공격력 V 인챈트 스크롤" becomes "궁극의 공격력 V".
        var key = apiName.Replace("인챈트 스크롤", "").Replace("인챈트", "").Trim();
        // An exact base-name match wins; otherwise the longest base name contained in the key is
        // taken, so "궁극의 공격력 V" beats "공격력 V", and 없음 is never a partial match.
        return group.Choices.FirstOrDefault(c => BaseName(c.Name) == key)
               ?? group.Choices.Where(c => c.Name != NoneChoice && key.Contains(BaseName(c.Name))).
                   OrderByDescending(c => BaseName(c.Name).Length).FirstOrDefault();
    }

    /// <summary>"궁극의 공격력 V (+400%)" → "궁극의 공격력 V"</summary>
    public static string BaseName(string choice)
    {
        // Cuts at the first " (", so a name without it is returned unchanged.
        var i = choice.IndexOf(" (", StringComparison.Ordinal);
        return i >= 0 ? choice[..i] : choice;
    }
}
