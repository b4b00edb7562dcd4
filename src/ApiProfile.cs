/*
 * Converts the game API's equipment and stat JSON into calculator input. Build drops cash
 * equipment, maps English slot names to Korean ones in display order, and numbers repeated slots.
 * For each item it records the owned enchant presets and spirit-infusion presets, and stores the
 * active choices in a loadout keyed by the final slot name. The stats of active catalog enchants
 * and of the active spirit preset are summed, and subtracting that sum from ParseStats' total
 * gives the fixed base. Re-adding the chosen options to the fixed base therefore reproduces the
 * reported total.
 */
using System.Globalization;
using System.Text.Json;

namespace HeroesGearSetter
{
    /// <summary>API 응답에서 만든 계산기 입력.</summary>
    public sealed class ApiCharacter
    {
        public StatBlock? Total { get; init; }
        public List<ItemDef> Items { get; init; } = [];
        public Dictionary<string, SavedSlot> Loadout { get; init; } = [];
        /// <summary>전체 스탯에서 읽어 낸 인챈트·정령작 값을 뺀 고정 기본.</summary>
        public StatBlock FixedBase { get; init; } = new();
        /// <summary>수치 미상 인챈트 — 값은 고정 기본에 남아 있다.</summary>
        public List<string> FixedUnknown { get; init; } = [];
        /// <summary>켜지지 않은 프리셋 중 목록에 없는 인챈트.</summary>
        public List<string> SkippedUnknown { get; init; } = [];
    }

    public static class ApiProfile
    {
        // API는 영문 슬롯명을 쓴다. (영문명, 한글명) — 배열 순서가 표시 순서다.
        private static readonly (string Raw, string Slot)[] SlotMap =
        {
            ("Right Hand", "무기"), ("Left Hand", "보조장비"),
            ("Head", "투구"), ("Upper", "상의"), ("Lower", "하의"),
            ("Hand", "장갑"), ("Leg", "신발"),
            ("Right Finger", "반지1"), ("Left Finger", "반지2"),
            ("Earring", "귀걸이"), ("Belt", "벨트"),
            ("Charm", "브로치"), ("Artifact", "아티팩트"),
            ("Necklace", "목걸이"), ("Rhod", "로드"),
            ("Right Wrist", "팔찌1"), ("Left Wrist", "팔찌2"),
        };

        /// <summary>알려진 슬롯이 아니면 원문을 그대로 돌려 빼지 않는다.</summary>
        private static (string Slot, int Order) MapSlot(string api)
        {
            // The search is linear, with a trimmed, case-insensitive match. The array index
            // doubles as the sort key, so "Right Hand" gets order 0 and is shown first.
            for (int i = 0; i < SlotMap.Length; i++)
                if (string.Equals(SlotMap[i].Raw, api.Trim(), StringComparison.OrdinalIgnoreCase))
                    return (SlotMap[i].Slot, i);
            // An unknown name comes back unchanged with order 1000, which sorts it after all 17
            // known slots. Because OrderBy is stable, unknown slots keep their API order among
            // themselves.
            return (api, 1000);
        }

        /// <summary>
        /// 장비 슬롯을 한글 슬롯명으로 바꾸고 항목을 만든다. 캐시 장비는 뺀다.
        /// </summary>
        public static ApiCharacter Build(JsonElement equipRoot, JsonElement? statRoot, IReadOnlyList<EnchantDef> enchants)
        {
            var items = new List<ItemDef>();
            var loadout = new Dictionary<string, SavedSlot>();
            var unknown = new List<string>();
            var skipped = new List<string>();
            var baseLess = new StatBlock();

            // A missing or non-array item_equipment gives an empty list. Non-object entries are
            // dropped, and so are entries whose item_equipment_page is "Cash" in any letter case.
            var equip = equipRoot.TryGetProperty("item_equipment", out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object
                       && !string.Equals(Str(x, "item_equipment_page"), "Cash", StringComparison.OrdinalIgnoreCase))
                   .ToList()
                : [];

            // 슬롯 표시 순서대로.
            var built = new List<(JsonElement Raw, ItemDef Def)>();
            // The list is sorted by the mapped order, so the built items, the item list and the
            // slot numbering all follow display order.
            foreach (var raw in equip.Select(x => new { x, m = MapSlot(Str(x, "item_equipment_slot_name")) })
                                     .OrderBy(t => t.m.Order).Select(t => t.x))
            {
                string slot = MapSlot(Str(raw, "item_equipment_slot_name")).Slot;
                string name = Str(raw, "item_name");
                // Entries without a name are skipped. An empty slot name maps to an empty slot and
                // falls back to the generic "장비".
                if (name == "") continue;
                if (slot == "") slot = "장비";
                built.Add((raw, new ItemDef { Name = name, Slot = slot }));
            }

            // 같은 슬롯이 둘 이상이면 1·2를 붙인다(한 개면 그대로).
            var bySlot = built.GroupBy(b => b.Def.Slot).ToDictionary(g => g.Key, g => g.Count());
            // The counters apply only to slots that occur more than once, and they count in
            // display order.
            var numbers = new Dictionary<string, int>();
            // Two unnamed-slot items both become "장비" and are then renamed "장비1" and "장비2", while
            // a lone one stays "장비". The new name is written into the ItemDef, so the loadout keys
            // below use it.
            foreach (var (_, def) in built)
                if (bySlot[def.Slot] > 1)
                {
                    string key = def.Slot;
                    numbers[key] = numbers.GetValueOrDefault(key) + 1;
                    def.Slot = key + numbers[key];
                }

            foreach (var (raw, def) in built)
            {
                items.Add(def);

                // The loadout entry holds the item name and, further down, one chosen option name
                // per option-group label.
                var saved = new SavedSlot { Item = def.Name };
                if (raw.TryGetProperty("item_option", out var opt) && opt.ValueKind == JsonValueKind.Object)
                {
                    // 인챈트 프리셋 1~2
                    foreach (var (kind, label, prefix) in new[] { ("접두", "인챈트 접두", "prefix"), ("접미", "인챈트 접미", "suffix") })
                    {
                        // Both preset slots are read even when blank, so the active number can
                        // index them directly. The list keeps only the non-empty names as the
                        // owned enchants.
                        string[] owned = [Str(opt, prefix + "_enchant_preset_1"), Str(opt, prefix + "_enchant_preset_2")];
                        var list = owned.Where(p => p.Length > 0).ToList();
                        // The active preset number defaults to 1. A value outside 1–2, or a blank
                        // active preset, leaves act empty, and this kind is skipped once its owned
                        // list has been stored.
                        int pick = Int(opt, prefix + "_enchant_use_preset_no", 1);
                        string act = pick is >= 1 and <= 2 ? owned[pick - 1] : "";
                        if (kind == "접두") def.OwnedPrefix = list; else def.OwnedSuffix = list;
                        if (act == "") continue;

                        // On a catalog hit, the loadout selects the entry's ChoiceName and its
                        // stats go into baseLess, so they are taken out of the fixed base.
                        var cat = Find(enchants, act, kind);
                        if (cat != null)
                        {
                            saved.Choices[label] = cat.ChoiceName;
                            baseLess += cat.Stats;
                            // The inactive preset is reported only when it is missing from the
                            // catalog.
                            foreach (var other in list.Where(o => o != act && Find(enchants, o, kind) == null))
                                skipped.Add($"{def.Name}: {other}");
                            continue;
                        }
                        // 수치 미상: 값은 고정 기본에 남긴다.
                        string choice = act + " (수치 미상·고정)";
                        // On a catalog miss, a one-choice group with no stats is attached so the
                        // slot still shows the enchant. Its real value stays inside the fixed
                        // base, because nothing is subtracted for it.
                        def.Options.Add(new OptionGroup { Name = label, Choices = { new OptionChoice { Name = choice } } });
                        saved.Choices[label] = choice;
                        unknown.Add($"{def.Name}: {act}");
                    }

                    // 정령작 — 두 프리셋을 선택지로 두고 켜진 것만 값에 넣는다. 이름 없는 행은 뺀다.
                    var spirit = new OptionGroup { Name = "정령작" };
                    var spiritNames = new List<string>();
                    OptionChoice? chosen = null;
                    // The active spirit preset defaults to 1, as the enchant presets do.
                    int idx = Int(opt, "power_infusion_use_preset_no", 1);
                    for (int i = 1; i <= 2; i++)
                    {
                        if (!opt.TryGetProperty($"power_infusion_preset_{i}", out var li)) continue;
                        // A preset may come as a single object or as an array of rows, and any
                        // other kind gives no rows. Rows without a stat_name are dropped.
                        var rows = (li.ValueKind == JsonValueKind.Object ? [li]
                                  : li.ValueKind == JsonValueKind.Array ? li.EnumerateArray().ToList() : [])
                            .Select(x => (Name: Str(x, "stat_name"), Value: Str(x, "stat_value")))
                            .Where(x => x.Name.Length > 0)
                            .ToList();
                        if (rows.Count == 0) continue;
                        // Each row is joined as name+value with one leading plus trimmed, so the
                        // row ("크리티컬", "+3") reads "크리티컬+3" rather than "크리티컬++3". Only the four
                        // recognised stat kinds contribute to Stats.
                        var choice = new OptionChoice
                        {
                            Name = string.Join(", ", rows.Select(x => x.Name + "+" + x.Value.TrimStart('+'))),
                            Stats = rows.Aggregate(new StatBlock(), (acc, x) => acc + StatOf(x.Name, x.Value)),
                        };
                        // 중복 이름은 건너뛴다. 켜진 건 중복이어도 잡는다.
                        if (spirit.Choices.Any(c => c.Name == choice.Name))
                        {
                            // When the active preset duplicates an earlier one, the earlier
                            // identical choice is selected.
                            if (i == idx) chosen = spirit.Choices.First(c => c.Name == choice.Name);
                            continue;
                        }
                        spirit.Choices.Add(choice);
                        spiritNames.Add(choice.Name);
                        if (i == idx) chosen = choice;
                    }
                    if (spirit.Choices.Count > 0)
                    {
                        def.Options.Add(spirit);
                        def.Spirit = spiritNames;
                        // If the active preset was empty or idx was out of range, the first choice
                        // is used and its stats are subtracted.
                        chosen ??= spirit.Choices[0];
                        saved.Choices["정령작"] = chosen.Name;
                        baseLess += chosen.Stats;
                    }
                }
                else
                {
                    // 옵션이 없는 장비는 보유 인챈트도 비운다.
                    def.OwnedPrefix = [];
                    def.OwnedSuffix = [];
                }
                loadout[def.Slot] = saved;
            }

            // Without stat JSON, or when ParseStats recognises no stat, Total is null and the
            // fixed base stays all zero.
            var total = statRoot is { } s ? ParseStats(s) : null;
            // The fixed base is the total minus the active options. For example, a total Crit of
            // 50, a catalog enchant giving 5 and a spirit preset giving 3 leave a fixed Crit of
            // 42.
            return new ApiCharacter
            {
                Items = items,
                Loadout = loadout,
                Total = total,
                FixedBase = total == null ? new StatBlock() : total + Neg(baseLess),
                FixedUnknown = unknown,
                SkippedUnknown = skipped,
            };
        }

        /// <summary>
        /// 캐릭터 스탯 목록에서 계산기 4개 스탯만 뽑는다.
        /// 값은 "%"나 천 단위 쉼표가 붙은 문자열로 올 수 있다.
        /// </summary>
        public static StatBlock? ParseStats(JsonElement root)
        {
            // Without a "stat" array there is nothing to compare, so the result is null.
            if (!root.TryGetProperty("stat", out var stats) || stats.ValueKind != JsonValueKind.Array)
                return null;
            var total = new StatBlock();
            int matched = 0;
            foreach (var x in stats.EnumerateArray())
            {
                var s = StatOf(Str(x, "stat_name"), Str(x, "stat_value"));
                // A row counts as matched if it yields a non-zero stat or its name maps to one of
                // the four kinds. This means a recognised stat reported as 0 still counts.
                if ((s.Crit != 0 || s.Balance != 0 || s.AtkSpeed != 0 || s.Atk != 0) || Kind(Str(x, "stat_name")) != null)
                    matched++;
                total += s;
            }
            return matched > 0 ? total : null;   // 하나도 못 읽었으면 비교하지 않는다
        }

        /// <summary>공격력/크리티컬/밸런스/공격속도만. API는 "크리티컬 확률"이라고 적는다.</summary>
        public static string? Kind(string name)
        {
            // Spaces and underscores are removed and letters lowered. So "Attack Speed" becomes
            // "attackspeed" and "크리티컬 확률" becomes "크리티컬확률".
            string n = name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
            // Names that mention resistance, damage or magic are rejected before the exact matches
            // are tried.
            if (n.Contains("저항") || n.Contains("피해") || n.Contains("마법") || n.Contains("resist") || n.Contains("damage") || n.Contains("magic")) return null;
            if (n is "크리티컬" or "크리티컬확률" or "critical" or "crit") return "crit";
            if (n is "밸런스" or "balance") return "balance";
            if (n is "공격속도" or "attackspeed") return "speed";
            if (n is "공격력" or "attack" or "attackpower" or "물리공격력") return "atk";
            return null;
        }

        private static StatBlock StatOf(string name, string value)
        {
            // Thousands commas and percent signs are stripped, and parsing uses the invariant
            // culture. "1,234" gives 1234, "12.5%" gives 12.5, and unparseable text gives 0.
            double v = double.TryParse(value.Replace(",", "").Replace("%", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            return Kind(name) switch
            {
                "crit" => new StatBlock { Crit = v },
                "balance" => new StatBlock { Balance = v },
                "speed" => new StatBlock { AtkSpeed = v },
                "atk" => new StatBlock { Atk = v },
                _ => new StatBlock(),
            };
        }

        private static EnchantDef? Find(IReadOnlyList<EnchantDef> enchants, string apiName, string kind)
        {
            // The longer "인챈트 스크롤" is removed first, because removing "인챈트" alone would leave
            // "스크롤" in the key. A catalog entry of the same kind is preferred, otherwise any entry
            // with that name is used.
            string key = apiName.Replace("인챈트 스크롤", "").Replace("인챈트", "").Trim();
            return enchants.FirstOrDefault(x => x.Name == key && x.Kind == kind)
                ?? enchants.FirstOrDefault(x => x.Name == key);
        }

        /// <summary>
        /// Build subtracts stats by adding this negated block, through StatBlock's + operator.
        /// </summary>
        private static StatBlock Neg(StatBlock s)
            => new() { Crit = -s.Crit, Balance = -s.Balance, AtkSpeed = -s.AtkSpeed, Atk = -s.Atk };

        /// <summary>
        /// A string value is returned as is and a number as its raw JSON text. Any other value, a
        /// missing property or a non-object element gives an empty string.
        /// </summary>
        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => "",
            } : "";

        /// <summary>
        /// Only an int32 number or a numeric string is accepted, and anything else returns the
        /// fallback.
        /// </summary>
        private static int Int(JsonElement e, string name, int fallback)
        {
            if (!e.TryGetProperty(name, out var v)) return fallback;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n) ? n : fallback;
        }
    }
}
