/*
 * Runs the main window of a tool that chooses gear, enchants and spirit upgrades per dungeon. The
 * constructor loads settings, items, enchants and dungeons from DataStore. RebuildLoadout then
 * turns the items into one SlotEntry per slot and restores the saved item and group choices. The
 * setup board edits items.json through EditItem, which captures the screen, changes one item,
 * writes the file and reloads. Base stats are derived as the maximum stats minus the equipped gear
 * totals and, when checked, the hot spring bonus. The Nexon API fetch, the background optimizer
 * and the closing handler share _settings, _loadout and the _loading flag, which stops change
 * handlers while controls are filled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HeroesGearSetter;

public partial class MainWindow : Window
{
    // 빈 캐릭터로 시작할 때 채우는 빈 장비 슬롯 (이름, 정령작 칸이 있는지)
    private static readonly (string name, bool spirit)[] BlankSlots =
    [
        ("무기", true), ("보조장비", true),
        ("투구", false), ("상의", false), ("하의", false), ("장갑", false), ("신발", false),
        ("반지1", true), ("반지2", true), ("귀걸이", true), ("벨트", true), ("브로치", true),
        ("아티팩트", false), ("목걸이", true), ("로드", false),
    ];

    // 정령작 드롭다운의 기본 값
    private static readonly string[] SpiritValues =
    [
        "없음", "밸런스+1", "크리티컬+1", "밸런스+2", "크리티컬+2", "밸런스+3", "크리티컬+3", "공격속도+1",
    ];

    // 직접 추가 폼의 대상 부위 (값, 표시)
    private static readonly DropItem[] TargetOptions =
    [
        new("", "(모든 부위)"),
        new("무기", "무기"),
        new("보조 장비", "보조 장비 (방패·캐스틀릿·수호부·그랜드타지·서)"),
        new("머리 방어구", "머리 (투구)"),
        new("가슴 방어구", "가슴 (상의)"),
        new("다리 방어구", "다리 (하의)"),
        new("손 방어구", "손 (장갑)"),
        new("발 방어구", "발 (신발)"),
        new("머리/다리 방어구", "머리·다리 (투구·하의)"),
        new("손/발 방어구", "손·발 (장갑·신발)"),
        new("반지", "반지"),
        new("벨트", "벨트"),
        new("반지/벨트", "반지·벨트"),
        new("액세서리", "액세서리 (반지·벨트·귀걸이·목걸이·브로치)"),
        new("브로치", "브로치"),
        new("아티팩트", "아티팩트"),
        new("로드", "로드"),
    ];

    /// <summary>
    /// Holds every persisted value. Many handlers change it in place; it reaches disk only through
    /// DataStore.SaveSettings, at window close and before each backup copy.
    /// </summary>
    private AppSettings _settings = new();
    private List<ItemDef> _items = [];
    /// <summary>
    /// Set when items.json could not be parsed. The constructor then does not treat the empty list
    /// as a first run, so the unreadable file is not overwritten with blank slots.
    /// </summary>
    private bool _itemsUnreadable;
    private List<EnchantDef> _enchants = [];
    /// <summary>
    /// Bound directly to DungeonGrid, so edits made in the grid change these Dungeon objects.
    /// </summary>
    private ObservableCollection<Dungeon> _dungeons = [];
    /// <summary>
    /// One entry per distinct slot in _items. Only RebuildLoadout refills it; the readonly field
    /// keeps the same collection instance for the window's lifetime.
    /// </summary>
    private readonly ObservableCollection<SlotEntry> _loadout = [];
    /// <summary>
    /// Result of the last successful fetch. Fetch_Click sets it to null at the start, so a failed
    /// fetch leaves nothing for ApplyApi_Click to apply.
    /// </summary>
    private ApiCharacter? _apiProfile;
    private string _apiName = "";
    /// <summary>
    /// While true, the TextChanged and Checked handlers skip DeriveBase and Recalc, so filling
    /// controls from code does not rewrite the stored stats.
    /// </summary>
    private bool _loading;

    public MainWindow()
    {
        // Controls must exist before any of them are filled below; the handlers that can fire
        // during this call check for null controls.
        InitializeComponent();

        // Sample files are created before any load, so the loads below find their files.
        DataStore.EnsureSamples();
        _settings = DataStore.LoadSettings();

        // 구버전(heroes/v1)으로 저장된 조회 경로는 v2로 고쳐 둔다.
        _settings.IdPath = _settings.IdPath.Replace("heroes/v1/", "heroes/v2/");
        _settings.EquipPath = _settings.EquipPath.Replace("heroes/v1/", "heroes/v2/");

        // 값을 채우는 동안 변경 이벤트가 계산을 돌리지 않게 막아 둔다
        _loading = true;
        ApiKeyBox.Password = _settings.ApiKey;
        SaveKeyCheck.IsChecked = _settings.SaveApiKey;
        CharNameBox.Text = _settings.LastCharacter;
        BaseUrlBox.Text = _settings.BaseUrl;
        IdPathBox.Text = _settings.IdPath;
        EquipPathBox.Text = _settings.EquipPath;
        StatPathBox.Text = _settings.StatPath;

        // A non-null BonusStats is folded into BaseStats once and then replaced by an empty block.
        // Window_Closing always saves an empty block, so later starts add nothing again.
        if (_settings.BonusStats != null)                 // 구버전 "착용 장비 셋팅"도 기본 스텟에 더해 둔다
        {
            _settings.BaseStats += _settings.BonusStats;
            _settings.BonusStats = new StatBlock();
        }

        MaxHotSpringCheck.IsChecked = _settings.MaxIncludesHotSpring;
        OnlyEquippedCheck.IsChecked = _settings.OnlyEquipped;
        HotSpringCheck.IsChecked = _settings.HotSpring;
        OwnedEnchantCheck.IsChecked = _settings.OwnedEnchantOnly;
        // A copy of the loaded dungeons is made so the grid binds to an observable collection that
        // add and replace notify.
        _dungeons = new ObservableCollection<Dungeon>(DataStore.LoadDungeons());
        DungeonGrid.ItemsSource = _dungeons;

        CustomTarget.ItemsSource = TargetOptions;
        CustomTarget.SelectedIndex = 0;
        _loading = false;                                // DeriveBase/Recalc가 도는 값 변경은 여기까지 금지

        // LoadItems also rebuilds _loadout and the setup board, and the legacy MaxStats step below
        // reads that _loadout.
        LoadItems();
        // An empty but readable items file means a first run. Blank slots are then written and
        // loaded, and WriteBlankItems sets MaxStats to an empty block, so the legacy branch below
        // is skipped.
        if (_items.Count == 0 && !_itemsUnreadable)      // 저장된 장비가 하나도 없으면 — 첫 실행
        {
            WriteBlankItems();
            LoadItems();
            _settings.MaxIncludesHotSpring = false;      // 아래 DeriveBase가 0에서 바로 시작하도록
            // Setting IsChecked raises MaxHotSpring_Changed; with _loading true it does not call
            // DeriveBase.
            _loading = true;
            MaxHotSpringCheck.IsChecked = false;
            _loading = false;
        }

        if (_settings.MaxStats == null)                  // 구버전 data에는 최대 능력치가 없다
        {
            // Seeds the maximum from the saved base plus every equipped entry's Total. For
            // example, a base crit of 20 plus gear crit of 15 gives a maximum crit of 35.
            _settings.MaxStats = _loadout.Aggregate(_settings.BaseStats.Clone(), (t, en) => t + en.Total);
            _settings.MaxIncludesHotSpring = false;      // 최대는 처음엔 온천 없는 값으로 본다
            _loading = true;
            MaxHotSpringCheck.IsChecked = false;
            _loading = false;
        }
        // ShowMaxStats raises _loading itself, so filling the four boxes does not trigger
        // DeriveBase.
        ShowMaxStats(_settings.MaxStats);
        ShowDerived();                                   // 저장 없이 이 값으로 바로 계산한다
    }

    private void LoadItems()
    {
        // Collects messages from both loads so a failure in one does not hide the other.
        string problems = "";
        // A failed items read leaves _items empty and sets _itemsUnreadable, so the constructor
        // does not take it for a first run and leaves the file as it is.
        try { _items = DataStore.LoadItems(); }
        catch (Exception ex) { _items = []; _itemsUnreadable = true; problems = "items.json 읽기 실패: " + ex.Message + "\n"; }
        try
        {
            _enchants = DataStore.LoadEnchants();
            // Apply fills the item options from the enchant rows, limited to owned presets when
            // OwnedEnchantOnly is set. It returns the cells whose values are unknown, and only
            // their count is shown.
            var missing = EnchantCatalog.Apply(_items, _enchants, _settings.OwnedEnchantOnly);
            problems += missing.Count > 0
                ? $"주황색 칸 {missing.Count}개는 수치를 몰라 계산에서 빠집니다 — 칸을 누르고 오른쪽 아래 [직접 추가]에 수치를 넣으세요."
                : "";
        }
        catch (Exception ex) { _enchants = []; problems += "\nenchants.csv 읽기 실패: " + ex.Message; }
        SetupStatus.Text = problems;
        // The board is built from _loadout, so the loadout must be rebuilt first.
        RebuildLoadout();
        RefreshSetupBoard();
    }

    /// <summary>
    /// Opens Explorer on the data folder through the shell.
    /// </summary>
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", DataStore.Dir) { UseShellExecute = true });

    ///<summary>빈 장비 슬롯을 만든다 — 인챈트(접두·접미)는 비워 두고, 정령작이 있는 부위는 빈 정령작 칸을 둔다. 선택과 능력치도 비운다.</summary>
    private void WriteBlankItems()
    {
        // Slots flagged with spirit get an empty spirit list, which the board treats as an
        // available spirit cell. The others get null and show no spirit candidates.
        var items = BlankSlots.Select(s => new ItemDef
        {
            Name = s.name,
            Slot = s.name,
            OwnedPrefix = [],
            OwnedSuffix = [],
            Spirit = s.spirit ? [] : null,
        }).ToList();
        // Writes a `//` header line followed by the JSON. EditItem, AddCustom_Click and
        // ApplyApi_Click write the file in the same form.
        File.WriteAllText(DataStore.ItemsPath,
            $"// 빈 캐릭터 ({DateTime.Now:yyyy-MM-dd HH:mm}) — 캐릭터 셋팅에서 드롭다운으로 인챈트·정령작을 고르세요.\n"
            + JsonSerializer.Serialize(items, DataStore.Json));
        // Clears the saved selections and zeroes the base and maximum, so the rebuilt loadout
        // falls back to each slot's first item.
        _settings.Loadout = [];
        _settings.BaseStats = new StatBlock();
        _settings.MaxStats = new StatBlock();
    }

    ///<summary>[캐릭터 셋팅] → 지금 캐릭터를 지우고 빈 상태로</summary>
    private void StartBlank_Click(object sender, RoutedEventArgs e)
    {
        // Anything but Yes leaves the data untouched.
        if (MessageBox.Show(
                "지금 장비·인챈트·정령작 자료를 비우고 빈 장비 15칸으로 시작할까요?\n(지금 자료는 data\\backup 폴더에 보관됩니다)",
                "빈 캐릭터로 시작", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // 이전 자료는 지우기 전에 항상 보관한다
        var backup = Path.Combine(DataStore.Dir, "backup");
        Directory.CreateDirectory(backup);
        // The timestamp is only to the second, and the copies below overwrite, so two runs within
        // one second keep only the later backup.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        CaptureLoadout();                                   // 비우기 전 화면 값을 설정 자료에 반영
        // The maximum is read from the boxes so the backed-up settings match what was on screen.
        _settings.MaxStats = MaxInput();
        if (File.Exists(DataStore.ItemsPath))
            File.Copy(DataStore.ItemsPath, Path.Combine(backup, "items-" + stamp + ".json"), true);
        // The settings file is copied after this save, so the backup holds the current values
        // rather than those from the last close.
        DataStore.SaveSettings(_settings);                  // 설정은 저장한 뒤 복사
        File.Copy(DataStore.SettingsPath, Path.Combine(backup, "settings-" + stamp + ".json"), true);

        WriteBlankItems();
        LoadItems();
        // The checkbox is cleared under _loading so its handler does not derive from the old
        // maximum. DeriveBase below then runs once with the zeroed maximum.
        _loading = true;
        MaxHotSpringCheck.IsChecked = false;
        _loading = false;
        ShowMaxStats(new StatBlock());
        // With a zero maximum, the base becomes the negated gear and hot spring totals of the new
        // blank loadout.
        DeriveBase();

        HeaderChar.Text = "직접 입력";
        // Old optimizer results refer to the replaced items, so they are dropped before the board
        // is redrawn.
        ResultGrid.ItemsSource = null;
        ShowBoard();
        SetupStatus.Text = "빈 캐릭터로 시작했습니다(이전 자료: data\\backup\\*-" + stamp
                         + ".json). 드롭다운에서 인챈트·정령작을 고르고 [사용]을 누른 뒤, "
                         + "그 상태의 캐릭터 창 수치를 최대 능력치에 적으세요.";
    }

    // ------------------------------------------------------------------
    //  캐릭터 셋팅 보드: 지금 착용 장비의 정령작·인챈트 후보를 한눈에, 이름 칸으로 바꾼다
    // ------------------------------------------------------------------

    ///<summary>장비 이름 칸 — 엔터/포커스 해제 때 바꾼다</summary>
    private void ItemName_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits at once; LostFocus commits on leaving the box, so both paths reach
        // RenameItem.
        if (e.Key == Key.Enter && sender is TextBox tb) RenameItem(tb);
    }

    private void ItemName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb) RenameItem(tb);
    }

    private void RenameItem(TextBox tb)
    {
        // Only text boxes bound to a setup board row can be renamed.
        if (tb.DataContext is not SetupRow r) return;
        var name = tb.Text.Trim();
        // An empty or unchanged name puts the current name back and writes nothing.
        if (name.Length == 0 || name == r.ItemName) { tb.Text = r.ItemName; return; }

        var slot = r.Slot;
        // The edit is queued on the dispatcher so it runs after this key or focus event finishes.
        // It reloads the items and replaces the board that holds this TextBox.
        Dispatcher.BeginInvoke(() => EditItem(slot, (it, _) =>
        {
            var old = it.Name;
            it.Name = name;
            // RebuildLoadout finds the saved item by name, so without this the renamed item would
            // not be restored as equipped.
            if (_settings.Loadout.TryGetValue(slot, out var s)) s.Item = name;    // 장비 섞기 셋팅도 이름을 따라간다
            return $"{slot} 장비 이름: {old} → {name}";
        }));
    }

    ///<summary>이 부위 장비의 부위(목장갑·티셔츠 등) — 지금 캐릭터가 가진 장비의 실제 값을 우선한다</summary>
    private HashSet<string> PartsOf(string slot)
        => _loadout.FirstOrDefault(x => x.Slot == slot)?.Item.EnchantParts?.ToHashSet()
           ?? EnchantCatalog.PartsOfSlot(slot);

    ///<summary>칸의 드롭다운 목록(수치 포함) — 정령작은 고정 목록과 직접 추가한 값, 인챈트는 부위에 맞는 enchants.csv 항목.
    ///목록에 없는 지금 값은 끝에 붙인다.</summary>
    private List<DropItem> OptionsFor(string slot, string kind, string current)
    {
        // The first option always has an empty value, and choosing it clears the row.
        var list = new List<DropItem> { new("", "(비움)") };
        if (kind == "spirit")
        {
            // Distinct drops custom spirit values that repeat a fixed one.
            foreach (var s in SpiritValues.Concat(_settings.CustomSpirits).Distinct())
                list.Add(new DropItem(s, s));
        }
        else
        {
            var want = kind == "prefix" ? "접두" : "접미";
            var parts = PartsOf(slot);
            // An enchant row matches when its kind fits and it names no parts, or shares at least
            // one part with the slot. Rank 0 sorts as 99, so ranks 3, 0 and 5 are listed as 3, 5,
            // 0, with ties ordered by name.
            foreach (var en in _enchants.Where(x => x.Kind == want
                                                    && (x.Parts.Count == 0 || x.Parts.Overlaps(parts)))
                                        .OrderBy(x => x.Rank == 0 ? 99 : x.Rank).ThenBy(x => x.Name,
                                            StringComparer.Ordinal))
                list.Add(new DropItem(en.Name,
                    $"{en.Name} ({(en.Rank > 0 ? en.Rank + "랭크" : "직접")}) · {en.Stats.ToShort()}"));
        }
        // A current value missing from the list is appended, so the ComboBox can still show it.
        // Enchant values are marked as having unknown stats.
        if (current.Length > 0 && list.All(o => o.Value != current))
            list.Add(new DropItem(current, kind == "spirit" ? current : current + " (수치 모름)"));
        return list;
    }

    ///<summary>kind(접두/접미)에 이 이름의 수치가 있는 행이 있는지</summary>
    private bool KnownEnchant(string kind, string name)
        => _enchants.Any(x => x.Name == name && x.Kind == (kind == "prefix" ? "접두" : "접미"));

    private void RefreshSetupBoard()
    {
        // The board control may not exist yet while the window is being built.
        if (SetupBoard == null) return;
        var rows = new List<SetupRow>();
        foreach (var en in _loadout)
        {
            var it = en.Item;
            // The placeholder "none" item has no row.
            if (it.IsNone) continue;

            // A slot with no enchant parts gets a prefix or suffix cell only when presets or extra
            // rows already exist.
            bool hasPart = PartsOf(en.Slot).Count > 0;
            var spirit = EnchantCatalog.IsArmor(it)                  // 방어구는 정령작이 없다
                ? new KindCell { Slot = en.Slot, Kind = "spirit", Missing = true }
                : Cell("spirit", it.Spirit, it.CandSpirit, it.ExSpirit,
                       it.Spirit != null || it.CandSpirit != null);
            var pre = Cell("prefix", it.OwnedPrefix, it.CandPrefix, it.ExPrefix, hasPart);
            var suf = Cell("suffix", it.OwnedSuffix, it.CandSuffix, it.ExSuffix, hasPart);
            // Slots where all three cells are missing get no row.
            if (!spirit.Missing || !pre.Missing || !suf.Missing)
                rows.Add(new SetupRow
                {
                    Slot = en.Slot, ItemName = it.Name,
                    Icon = SlotBoard.LoadIcon(en.Slot),
                    Spirit = spirit, Prefix = pre, Suffix = suf,
                    Summary = en.Summary,
                });

            // Local function that captures the current entry so every row can reach its slot's
            // groups.
            KindCell Cell(string kind, List<string>? presets, List<string>? extra, List<string>? ex, bool available)
            {
                var selected = en.Groups.FirstOrDefault(g => g.Group.Name == SlotBoard.GroupOf(kind))?.Selected?.Name;
                // Enchant choice names go through BaseName so they compare with the plain names
                // stored in the rows; spirit names compare as they are.
                var actBase = selected == null ? null : kind == "spirit" ? selected : EnchantCatalog.BaseName(selected);
                if (!available && presets is not { Count: > 0 } && extra is not { Count: > 0 })
                    return new KindCell { Slot = en.Slot, Kind = kind, Missing = true };   // 후보를 둘 칸이 아님

                var shown = presets ?? [];
                List<CandRow> cells = [];
                // At least two preset rows always show. One preset gives rows for that value and
                // one empty value; three presets give three rows.
                for (var i = 0; i < Math.Max(2, shown.Count); i++)      // 프리셋이 2개 미만이어도 2칸은 보인다
                    cells.Add(MkRow(true, i, i < shown.Count ? shown[i] ?? "" : ""));
                // Extra rows keep their own index into the extra list, which CandRemove_Click and
                // SetRowValue use.
                for (var i = 0; i < (extra?.Count ?? 0); i++)
                    cells.Add(MkRow(false, i, extra![i] ?? ""));
                return new KindCell { Slot = en.Slot, Kind = kind, Rows = cells };

                // A row is checked unless its value is in the exclusion list; a null list checks
                // everything. Both callbacks are deferred to the dispatcher because the edit they
                // start rebuilds this board.
                CandRow MkRow(bool isPreset, int index, string value) => new CandRow
                {
                    Slot = en.Slot, Kind = kind, IsPreset = isPreset, Index = index,
                    Options = OptionsFor(en.Slot, kind, value),
                    Active = value.Length > 0 && value == actBase,
                    Unknown = kind != "spirit" && value.Length > 0 && !KnownEnchant(kind, value),
                    ValueChanged = (r, o, n) => Dispatcher.BeginInvoke(() => SetRowValue(r, o, n)),
                    Toggled = r => Dispatcher.BeginInvoke(() => SetExcluded(r.Slot, r.Kind, r.Value, !r.Checked)),
                }.Init(value, ex == null || !ex.Contains(value));
            }
        }
        SetupBoard.ItemsSource = rows;
    }

    private static string KindName(string kind) => kind == "spirit" ? "정령작" : kind == "prefix" ? "접두" : "접미";

    ///<summary>후보 줄의 "사용" — 그 줄의 값을 진짜 드롭다운(그룹)에서 고른다(저장함)</summary>
    private void CandUse_Click(object sender, RoutedEventArgs e)
    {
        // Empty rows do nothing.
        if ((sender as FrameworkElement)?.DataContext is not CandRow c || c.IsEmpty) return;
        if (c.Unknown)                                  // 수치를 모르는 이름은 고르지 않고 추가 폼을 연다
        {
            // Index 0 is prefix and 1 is suffix; index 2, spirit, is never chosen here because
            // spirit rows are never Unknown.
            CustomKind.SelectedIndex = c.Kind == "prefix" ? 0 : 1;
            CustomName.Text = c.Value;
            CustomRank.Text = "";
            // Preselects the target part that matches this slot, or the all-parts option when none
            // does.
            CustomTarget.SelectedValue = PartsHint(c.Slot);
            CustomCrit.Text = CustomBal.Text = CustomSpd.Text = CustomAtk.Text = "";
            CustomStatus.Text = c.Value + "의 수치를 넣고 [추가 / 수정]을 누르세요.";
            CustomExpander.IsExpanded = true;
            CustomCrit.Focus();
            return;
        }
        // Unchecked rows are excluded from the calculation, so they cannot become the selection.
        if (!c.Checked)
        {
            SetupStatus.Text = c.Value + ": 체크를 먼저 켜야 사용으로 고를 수 있습니다.";
            return;
        }

        var entry = _loadout.FirstOrDefault(x => x.Slot == c.Slot);
        var group = entry?.Groups.FirstOrDefault(x => x.Group.Name == SlotBoard.GroupOf(c.Kind));
        // Spirit choices must match exactly; enchant choices match on their base name.
        var choice = group?.Group.Choices.FirstOrDefault(ch => c.Kind == "spirit"
            ? ch.Name == c.Value
            : EnchantCatalog.BaseName(ch.Name) == c.Value);
        if (group == null || choice == null)
        {
            SetupStatus.Text = c.Value + ": 계산 후보에 없어 고를 수 없습니다.";
            return;
        }

        // Only the in-memory group changes. CaptureLoadout copies it into _settings.Loadout, so
        // later rebuilds restore it and Window_Closing saves it.
        group.Selected = choice;
        CaptureLoadout();
        RefreshSetupBoard();
        SetupStatus.Text = $"{c.Slot} {KindName(c.Kind)}: 지금 {c.Value} 사용.";
    }

    ///<summary>후보 줄의 삭제 버튼 — items.json에서 그 줄을 지운다</summary>
    private void CandRemove_Click(object sender, RoutedEventArgs e)
    {
        // Preset rows are not removable; only extra rows are.
        if ((sender as FrameworkElement)?.DataContext is CandRow { IsPreset: false } c)
            RemoveExtraRow(c.Slot, c.Kind, c.Index);
    }

    ///<summary>칸의 "+ 추가" 버튼 — items.json에 빈 후보 줄을 만든다</summary>
    private void CandAdd_Click(object sender, RoutedEventArgs e)
    {
        // Adds an empty extra row to the clicked cell's kind.
        if ((sender as FrameworkElement)?.DataContext is KindCell c) AddExtraRow(c.Slot, c.Kind);
    }

    ///<summary>슬롯 이름 → 목장갑·티셔츠 같은 부위 하나 — 직접 추가 폼의 대상 부위로 고른다</summary>
    private string PartsHint(string slot)
    {
        // Prefers the first part other than the general accessory one, so a ring slot suggests the
        // ring target rather than all accessories.
        var parts = PartsOf(slot);
        var main = parts.FirstOrDefault(p => p != "액세서리") ?? parts.FirstOrDefault();
        if (main == null) return "";
        // Only a target whose part set is exactly that single part qualifies; otherwise the empty
        // all-parts value is returned.
        return TargetOptions.FirstOrDefault(o => o.Value.Length > 0
                                                 && EnchantCatalog.PartsOfTarget(o.Value).SetEquals([main]))?.Value ?? "";
    }

    private void CustomKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The handler fires while InitializeComponent sets the initial index, before this panel
        // exists.
        if (CustomStatsPanel == null) return;           // 창을 여는 중
        // Index 2 is spirit, which has no rank, target or stat fields.
        bool spirit = CustomKind.SelectedIndex == 2;
        CustomRank.IsEnabled = CustomTarget.IsEnabled = CustomStatsPanel.IsEnabled = !spirit;
        CustomStatus.Text = spirit ? "정령작은 이름 칸에 '스텟+값'으로 적으세요(예: 공격속도+2, 방어력+102)." : "";
    }

    ///<summary>enchants.csv에 수치를 넣어 계산에 들어가게 만든다 — 그 부위의 모든 슬롯에 반영된다.
    ///수치를 몰라 고정으로 두었던 칸은 풀고 기준값을 다시 맞춘다. 정령작은 드롭다운 목록에 더한다.</summary>
    private void AddCustom_Click(object sender, RoutedEventArgs e)
    {
        var name = CustomName.Text.Trim();
        // A blank name writes nothing.
        if (name.Length == 0) { CustomStatus.Text = "이름을 넣으세요."; return; }

        if (CustomKind.SelectedIndex == 2)              // 정령작 — 드롭다운 목록에 더한다
        {
            var parsed = EnchantCatalog.ParseSpirit(name);
            // ParseSpirit's pattern requires a value made only of digits, dots and commas after the
            // + or - sign, optionally followed by a percent sign. The value is parsed before this
            // check, but it is used only after the check passes.
            if (!Regex.IsMatch(name, EnchantCatalog.SpiritPattern))
            { CustomStatus.Text = "정령작은 '스텟+값' 모양이어야 합니다(예: 공격속도+2)."; return; }
            // Each custom spirit value is added once and never repeats a fixed value.
            if (!_settings.CustomSpirits.Contains(name) && !SpiritValues.Contains(name))
                _settings.CustomSpirits.Add(name);
            RefreshSetupBoard();
            // A short form of "-" means the parsed stats hold nothing the calculation uses, and
            // the message says so.
            CustomStatus.Text = $"정령작 '{name}' 추가({(parsed.Stats.ToShort() == "-" ? "계산에는 안 들어가는 스텟" : parsed.Stats.ToShort())}). "
                                + "정령작 드롭다운에서 고를 수 있습니다.";
            return;
        }

        var kindName = CustomKind.SelectedIndex == 0 ? "접두" : "접미";
        // Blank or unparseable fields become 0 through ParseNum.
        var stats = new StatBlock
        {
            Crit = ParseNum(CustomCrit.Text), Balance = ParseNum(CustomBal.Text),
            AtkSpeed = ParseNum(CustomSpd.Text), Atk = ParseNum(CustomAtk.Text),
        };
        // A missing or non-integer rank leaves 0, which later yields the direct-entry choice name
        // instead of a ranked one.
        _ = int.TryParse(CustomRank.Text.Trim(), out int rank);

        try
        {
            var target = CustomTarget.SelectedValue as string ?? "";
            // A missing csv starts from empty text, and UpsertCsv returns the whole new file
            // content.
            var old = File.Exists(DataStore.EnchantsPath) ? File.ReadAllText(DataStore.EnchantsPath) : "";
            // Writes UTF-8 with a byte-order mark.
            File.WriteAllText(DataStore.EnchantsPath,
                EnchantCatalog.UpsertCsv(old, rank, kindName, name, target, stats, "직접 추가"),
                new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) { CustomStatus.Text = "enchants.csv 저장 실패: " + ex.Message; return; }

        CaptureLoadout();                                   // 기준값을 맞추려면 드롭다운의 현재 화면 값이 필요하다
        // Counts items, not groups; one item can release only one fixed group of this kind.
        int fixedCount = 0;
        try
        {
            // Reads the file fresh rather than _items, whose options were already filled in by
            // EnchantCatalog.Apply.
            var items = DataStore.LoadItems();
            var group = kindName == "접두" ? "인챈트 접두" : "인챈트 접미";
            var fixedName = name + " (수치 미상·고정)";
            foreach (var it in items)                          // 수치를 몰라 고정으로 두었던 그룹을 지우고
            {
                // Removes the placeholder group that held only the fixed unknown choice; items
                // without it are skipped.
                if (it.Options.RemoveAll(g => g.Name == group
                                              && g.Choices.Any(c => c.Name == fixedName)) == 0) continue;
                fixedCount++;                                  // 저장된 선택은 새로 넣은 인챈트로 옮긴다
                if (_settings.Loadout.TryGetValue(it.Slot, out var s))
                    s.Choices[group] = rank > 0 ? $"{name} ({rank}랭크)" : name + " (직접)";
            }
            // The file is rewritten only when a fixed group was removed.
            if (fixedCount > 0)
                File.WriteAllText(DataStore.ItemsPath,
                    $"// 직접 추가로 고정 칸 풀기 ({DateTime.Now:yyyy-MM-dd HH:mm})\n"
                    + JsonSerializer.Serialize(items, DataStore.Json));
        }
        catch (Exception ex) { CaptureLoadout(); LoadItems(); CustomStatus.Text = "items.json 처리 실패: " + ex.Message; return; }

        // Reloading applies the new csv row to every item whose parts match.
        LoadItems();
        // Released cells now add stats to the equipped totals, so the base is derived again from
        // the unchanged maximum.
        if (fixedCount > 0) DeriveBase();
        CustomStatus.Text = $"{kindName} '{name}' 저장({stats.ToShort()})"
            + (fixedCount > 0 ? $" · 고정 칸 {fixedCount}개를 풀고 기준값을 맞췄습니다." : "")
            + " 그 부위 장비의 드롭다운에서 고를 수 있습니다.";
    }

    ///<summary>items.json의 장비 한 벌을 고친 뒤 저장하고 다시 불러온다(장비 이름·정령작·인챈트 공통)</summary>
    /// <param name="edit">바꾼 결과 표시 문자열을 돌려준다 — 아무 일도 없었으면 빈 문자열.</param>
    private void EditItem(string slot, Func<ItemDef, Dictionary<string, string>, string> edit)
    {
        // Without this capture, the reload at the end would restore choices saved before the
        // latest dropdown change.
        CaptureLoadout();                          // 드롭다운에서 막 고른 선택도 잃지 않게
        var entry = _loadout.FirstOrDefault(x => x.Slot == slot);
        if (entry == null) return;

        List<ItemDef> items;
        try { items = DataStore.LoadItems(); }
        catch (Exception ex) { SetupStatus.Text = "items.json 읽기 실패: " + ex.Message; return; }
        // Finds the item by slot and by the equipped name; the fresh file copy is edited, not
        // _items.
        var item = items.FirstOrDefault(i => i.Slot == slot && i.Name == entry.Item.Name);
        if (item == null) { SetupStatus.Text = slot + " 장비를 data/items.json에서 찾지 못했습니다."; return; }

        // Creates the saved slot if needed so the edit can change choices for a slot that had
        // none.
        if (!_settings.Loadout.TryGetValue(slot, out var saved))
            _settings.Loadout[slot] = saved = new SavedSlot { Item = item.Name };
        // The callback edits both the item in the list and this slot's choices, which live in
        // _settings.Loadout.
        var msg = edit(item, saved.Choices);

        // The whole list is written back, including the lists Lists and PresetList created.
        File.WriteAllText(DataStore.ItemsPath,
            $"// 캐릭터 셋팅에서 수정 ({DateTime.Now:yyyy-MM-dd HH:mm})\n"
            + JsonSerializer.Serialize(items, DataStore.Json));
        // Reloading rebuilds the loadout from _settings, so choices changed by the callback take
        // effect.
        LoadItems();
        SetupStatus.Text = msg;
    }

    ///<summary>칸의 종류(접두·접미·정령) → 장비 자료의 (프리셋, 후보, 계산 제외) 목록.
    ///후보와 계산 제외 목록은 없으면 만들고, 프리셋 목록은 null일 수 있다.</summary>
    private static (List<string>? presets, List<string>? extra, List<string>? ex) Lists(ItemDef it, string kind)
        => kind switch
        {
            "spirit" => (it.Spirit, it.CandSpirit ??= [], it.ExSpirit ??= []),
            "prefix" => (it.OwnedPrefix, it.CandPrefix ??= [], it.ExPrefix ??= []),
            _ => (it.OwnedSuffix, it.CandSuffix ??= [], it.ExSuffix ??= []),
        };

    ///<summary>드롭다운 값 → 그룹에 저장하는 선택 이름.
    ///정령작은 값 그대로, 인챈트는 enchants.csv 항목의 선택 이름(없으면 값 그대로).</summary>
    private string ChoiceNameOf(string kind, string value)
        => kind == "spirit"
            ? value
            : _enchants.FirstOrDefault(x => x.Name == value
                                            && x.Kind == (kind == "prefix" ? "접두" : "접미"))?.ChoiceName ?? value;

    ///<summary>상단 프리셋 줄(수치를 몰라도 후보에 보이는 줄)</summary>
    private static List<string> PresetList(ItemDef it, string kind)
        => kind switch
        {
            "spirit" => it.Spirit ??= [],
            "prefix" => it.OwnedPrefix ??= [],
            _ => it.OwnedSuffix ??= [],
        };

    ///<summary>계산에 쓰는 그룹에서 지금 사용 중인 값이 이 값인지</summary>
    private static bool IsChoiceActive(Dictionary<string, string> choices, string kind, string value)
        => value.Length > 0
           && choices.TryGetValue(SlotBoard.GroupOf(kind), out var c)
           && (kind == "spirit" ? c : EnchantCatalog.BaseName(c)) == value;

    /// <summary>후보 줄의 값을 바꾼다. 프리셋 줄은 끝의 빈 줄이 사라진다.</summary>
    private void SetRowValue(CandRow row, string oldValue, string newValue)
    {
        // Runs through EditItem, so the change is written to items.json and the loadout is rebuilt
        // afterwards.
        EditItem(row.Slot, (it, choices) =>
        {
            var (presets, extra, _) = Lists(it, row.Kind);
            var list = row.IsPreset ? PresetList(it, row.Kind) : extra!;
            while (list.Count <= row.Index) list.Add("");
            list[row.Index] = newValue;
            if (row.IsPreset)                                   // 빈 줄을 자리에 두지 않는다
                while (list.Count > 0 && list[^1].Length == 0) list.RemoveAt(list.Count - 1);

            // 바뀐 줄이 계산 제외에 있으면 새 값도 같이 제외시킨다(체크 의도를 따른다)
            var ex = Lists(it, row.Kind).ex!;
            var wasEx = oldValue.Length > 0 && ex.Contains(oldValue);
            ex.Remove(oldValue);
            if (wasEx && newValue.Length > 0 && !ex.Contains(newValue)) ex.Add(newValue);

            // 지금 그룹에서 쓰던 값이 이 줄이었으면 사용값을 새 값으로 맞춘다
            var group = SlotBoard.GroupOf(row.Kind);
            // The selection follows the row when the old value was in use, or when the group had
            // no choice yet.
            if (IsChoiceActive(choices, row.Kind, oldValue) || !choices.ContainsKey(group))
            {
                // Clearing the row clears the group choice, so the rebuild keeps the entry's own
                // default.
                if (newValue.Length == 0) choices.Remove(group);
                else if (!wasEx) choices[group] = ChoiceNameOf(row.Kind, newValue);
                // 제외로 만든 줄을 사용값으로 고를 수는 없으니 사용값은 건드리지 않는다
            }
            // Preset rows are numbered from 1 in the message.
            var where = row.IsPreset ? $"프리셋 {row.Index + 1}번" : "후보";
            return $"{row.Slot} {KindName(row.Kind)} {where}: {(oldValue.Length > 0 ? oldValue : "비움")} → "
                   + $"{(newValue.Length > 0 ? newValue : "비움")} (저장함)";
        });
    }

    private void AddExtraRow(string slot, string kind)
        => EditItem(slot, (it, _) =>
        {
            // The empty value is later chosen in the row's dropdown.
            Lists(it, kind).extra!.Add("");                  // 빈 줄 — 드롭다운으로 고른다
            return slot + " " + KindName(kind) + ": 후보 줄을 추가했습니다 — 드롭다운에서 고르세요.";
        });

    ///<summary>후보 줄을 items.json에서 지운다.
    ///프리셋에도 없는 값이면 계산 제외에서도 빼고, 지금 그룹에서 쓰던 값이면 선택을 비운다.</summary>
    private void RemoveExtraRow(string slot, string kind, int index)
        => EditItem(slot, (it, choices) =>
        {
            var (_, extra, ex) = Lists(it, kind);
            // An out-of-range index edits nothing and returns an empty message, but EditItem still
            // writes and reloads.
            if (index >= extra!.Count) return "";
            var removed = extra[index];
            extra.RemoveAt(index);
            // Exclusion and selection are cleared only when the removed value no longer appears in
            // the item's pool of presets and remaining extras.
            if (!it.Pool(kind == "spirit" ? it.Spirit : kind == "prefix" ? it.OwnedPrefix : it.OwnedSuffix, extra)
                       .Contains(removed))                  // 프리셋에도 없는 값이면 제외 목록도 정리
            {
                ex!.Remove(removed);
                if (IsChoiceActive(choices, kind, removed))
                    choices.Remove(SlotBoard.GroupOf(kind));
            }
            return $"{slot} {KindName(kind)}: 후보 {(removed.Length > 0 ? removed : "(빈 줄)")}을(를) 지웠습니다.";
        });

    ///<summary>체크박스 — 켜진 후보만 계산에 쓰인다. 지금 사용 중이던 값을 끄면 선택을 비운다.</summary>
    private void SetExcluded(string slot, string kind, string value, bool exclude)
    {
        // Empty rows cannot be excluded or included.
        if (value.Length == 0) return;
        EditItem(slot, (it, choices) =>
        {
            var ex = Lists(it, kind).ex!;
            // The exclusion list never holds the same value twice.
            if (exclude) { if (!ex.Contains(value)) ex.Add(value); }
            else ex.Remove(value);

            var group = SlotBoard.GroupOf(kind);
            bool active = IsChoiceActive(choices, kind, value);
            // An excluded value cannot stay in use, so its group choice is removed and the rebuild
            // falls back to the entry's default.
            if (exclude && active) choices.Remove(group);
            if (!exclude)
                return $"{slot} {KindName(kind)}: {value} 체크 켬 — 계산에 넣습니다.";
            return $"{slot} {KindName(kind)}: {value} 체크 끔 — 계산에서 뺍니다."
                   + (active ? " (지금 사용 중이던 것이라 다른 후보가 사용으로 바뀜)" : "");
        });
    }

    ///<summary>장비 목록에서 부위별 착용 칸을 다시 만들고, 저장된 장비·선택을 되살린다</summary>
    private void RebuildLoadout()
    {
        // Every old entry is dropped with its Changed handler, and new entries are built from
        // _items.
        _loadout.Clear();
        // Slots keep the order in which they first appear in the items.
        foreach (var slot in _items.Select(i => i.Slot).Distinct())
        {
            // Each slot's candidate list starts with the "none" item, so index 1 is the first real
            // item.
            var candidates = new List<ItemDef> { ItemDef.None(slot) };
            candidates.AddRange(_items.Where(i => i.Slot == slot));
            var entry = new SlotEntry(slot, candidates);
            // Without saved settings for the slot, the first real item is worn; a slot with only
            // "none" keeps what SlotEntry set.
            if (!_settings.Loadout.ContainsKey(slot) && candidates.Count > 1)
                entry.Item = candidates[1];                  // 저장된 셋팅이 없으면 첫 장비를 착용

            if (_settings.Loadout.TryGetValue(slot, out var saved))
            {
                // A saved item missing from the candidates leaves the entry as SlotEntry built it.
                var item = candidates.FirstOrDefault(c => !c.IsNone && c.Name == saved.Item);
                if (item != null)
                {
                    entry.Item = item;
                    foreach (var g in entry.Groups)
                        if (saved.Choices.TryGetValue(g.Group.Name, out var choiceName))
                            g.Selected = g.Group.Choices.FirstOrDefault(c => c.Name == choiceName) ?? g.Selected;
                }
            }
            entry.Changed += Recalc;
            _loadout.Add(entry);
        }
        Recalc();
    }

    ///<summary>화면의 착용 장비와 그룹 선택을 설정 자료에 담는다</summary>
    private void CaptureLoadout()
        => _settings.Loadout = _loadout.ToDictionary(e => e.Slot, e => new SavedSlot
        {
            Item = e.Item.Name,
            Choices = e.Groups.Where(g => g.Selected != null)
                              .GroupBy(g => g.Group.Name)
                              .ToDictionary(x => x.Key, x => x.First().Selected!.Name),
        });

    // ------------------------------------------------------------------
    //  캐릭터 셋팅: 최대 능력치를 넣으면 기본 능력치는 여기서 저절로 구해진다
    // ------------------------------------------------------------------

    ///<summary>저장된 기본 능력치의 사본</summary>
    private StatBlock BaseStats() => _settings.BaseStats.Clone();

    ///<summary>최대 능력치 입력 칸 → 값</summary>
    private StatBlock MaxInput() => new()
    {
        Crit = ParseNum(MaxCrit.Text), Balance = ParseNum(MaxBalance.Text),
        AtkSpeed = ParseNum(MaxAtkSpeed.Text), Atk = ParseNum(MaxAtk.Text),
    };

    private void ShowMaxStats(StatBlock s)
    {
        // Each assignment raises Max_Changed; _loading stops DeriveBase from running four times on
        // half-updated values.
        _loading = true;
        MaxCrit.Text = StatBlock.Num(s.Crit);
        MaxBalance.Text = StatBlock.Num(s.Balance);
        MaxAtkSpeed.Text = StatBlock.Num(s.AtkSpeed);
        MaxAtk.Text = StatBlock.Num(s.Atk);
        _loading = false;
    }

    /// <summary>
    /// 최대 능력치와 착용 장비·온천에서 기본 능력치를 구한다.
    /// 최대 능력치에서 착용 장비의 합과(체크했으면) 온천 값을 뺀다.
    /// </summary>
    private void DeriveBase()
    {
        // Worked case: maximum crit 50, equipped gear crit 20, and a hot spring crit of 5 when
        // checked, gives a base crit of 25; unchecked, it gives 30.
        var max = MaxInput();
        var spring = MaxHotSpringCheck.IsChecked == true ? HotSpring.Stats : new StatBlock();
        var gear = _loadout.Aggregate(new StatBlock(), (t, en) => t + en.Total);

        // Stores the maximum and the checkbox state so they persist with the derived base.
        _settings.MaxStats = max;
        _settings.MaxIncludesHotSpring = MaxHotSpringCheck.IsChecked == true;
        // The subtraction is written as adding a negated block, using the StatBlock + operator.
        _settings.BaseStats = max + new StatBlock
        {
            Crit = -spring.Crit - gear.Crit,
            Balance = -spring.Balance - gear.Balance,
            AtkSpeed = -spring.AtkSpeed - gear.AtkSpeed,
            Atk = -spring.Atk - gear.Atk,
        };
        ShowDerived();
        Recalc();
    }

    private void ShowDerived()
    {
        // Can run before the text block exists while the window is being built.
        if (DerivedText == null) return;                // 창을 여는 중에 호출될 수 있음
        var b = _settings.BaseStats;
        // Attack uses thousands separators and up to two decimals in invariant culture, so
        // 12345.678 is shown as "12,345.68".
        DerivedText.Text = $"→ 기본 능력치 (위 수치 − 사용 중인 인챈트·정령작·장비 기본값"
                           + $"{(MaxHotSpringCheck.IsChecked == true ? " − 온천" : "")}):  "
                           + $"크리 {StatBlock.Num(b.Crit)}   밸런스 {StatBlock.Num(b.Balance)}   "
                           + $"공속 {StatBlock.Num(b.AtkSpeed)}   공격력 {b.Atk.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)}"
                           + "  — 최적 셋팅은 이 값 + 체크한 후보로 계산합니다.";
    }

    private void Max_Changed(object sender, TextChangedEventArgs e)
    {
        // Typing into any maximum box derives the base again at once.
        if (!_loading) DeriveBase();
    }

    private void MaxHotSpring_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading) DeriveBase();
    }

    private void Rederive_Click(object sender, RoutedEventArgs e)
    {
        // Derives from the current boxes and selections without any other change.
        DeriveBase();
        SetupStatus.Text = "지금 [사용 중] 기준으로 기본 능력치를 다시 계산했습니다.";
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, decimal point and exponent but no thousands separator, so
    /// "1.5" parses while "1,000" yields 0.
    /// </summary>
    private static double ParseNum(string s)
        => double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>기본 스텟 칸을 손으로 고치면 즉시 계산에 반영</summary>
    private void Base_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_loading) Recalc();
    }

    /// <summary>온천 체크도 즉시 계산에 반영</summary>
    private void HotSpring_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading) Recalc();
    }

    ///<summary>장비·선택·능력치가 바뀔 때 불린다 — 따로 할 일은 없다.</summary>
    private void Recalc() { }

    ///<summary>캐릭터명 칸 — 엔터로 바로 조회</summary>
    private void CharNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The key event args are passed on as the routed event args that Fetch_Click expects.
        if (e.Key == Key.Enter) Fetch_Click(sender, e);
    }

    ///<summary>넥슨 API에서 장비·스탯을 가져와 표로 보여 준다(적용은 하지 않음 — 확인 후 [이 캐릭터로 적용])</summary>
    private async void Fetch_Click(object sender, RoutedEventArgs e)
    {
        // Copies the API fields into _settings, which NexonApi reads, and keeps them even when the
        // fetch fails.
        ReadApiSettings();
        if (string.IsNullOrWhiteSpace(_settings.ApiKey))
        {
            FetchStatus.Text = "API 키를 입력하세요. (넥슨 Open API 사이트에서 발급)";
            return;
        }
        var name = CharNameBox.Text.Trim();
        if (name.Length == 0) { FetchStatus.Text = "캐릭터명을 입력하세요."; return; }

        // The button stays disabled until the finally block, so fetches cannot overlap.
        FetchButton.IsEnabled = false;
        FetchStatus.Text = $"\"{name}\" 조회 중…";
        _apiProfile = null;
        try
        {
            // The character id returned here is reused for the stat request.
            var (ocid, equipJson) = await NexonApi.FetchEquipmentAsync(_settings, name);
            using var doc = JsonDocument.Parse(equipJson);

            // 능력치는 stat 경로로 따로 조회 — 실패해도 장비는 보여 준다
            string? statJson = null;
            string? statError = null;
            // A stat failure only records its message; the equipment is still shown.
            try { statJson = await NexonApi.GetAsync(_settings, _settings.StatPath, "ocid", ocid); }
            catch (Exception ex) { statError = ex.Message; }

            // A using declaration on a null value disposes nothing, so the failed case is handled.
            using var statDoc = statJson == null ? null : JsonDocument.Parse(statJson);
            // Shows both raw responses, or the stat error text, for checking what was parsed.
            RawJsonBox.Text =
                "// 장착 장비\n" + JsonSerializer.Serialize(doc.RootElement, DataStore.Json)
                + "\n\n// 능력치\n"
                + (statDoc == null ? "(조회 실패) " + statError : JsonSerializer.Serialize(statDoc.RootElement, DataStore.Json));

            // Enchant rows are passed so the profile can use them to resolve the fetched enchants.
            _apiProfile = ApiProfile.Build(doc.RootElement, statDoc?.RootElement, _enchants);
            _apiName = name;

            // One grid row per fetched item; groups without a choice show empty cells.
            ApiEquipGrid.ItemsSource = _apiProfile.Items.Select(it =>
            {
                var ch = _apiProfile.Loadout.TryGetValue(it.Slot, out var s)
                    ? s.Choices : new Dictionary<string, string>();
                string Cell(string g) => ch.TryGetValue(g, out var v) ? v : "";
                return new ApiEquipRow
                {
                    Slot = it.Slot, Name = it.Name,
                    Prefix = Cell("인챈트 접두"), Suffix = Cell("인챈트 접미"), Spirit = Cell("정령작"),
                    Matched = Presets(it),          // 조회한 장비의 프리셋 요약
                };
            }).ToList();

            HeaderChar.Text = name;
            // An empty status means both the items and the stats were read.
            FetchStatus.Text = _apiProfile.Items.Count == 0
                ? "장비 목록을 읽지 못했습니다. 아래 원본 응답을 확인하세요."
                : _apiProfile.Total == null
                    ? "능력치를 읽지 못했습니다(원본 응답 확인)."
                    : "";
        }
        catch (Exception ex)
        {
            // The two known error codes add a hint line; any other message is shown as it is.
            FetchStatus.Text = "조회 실패: " + ex.Message
                               + (ex.Message.Contains("OPENAPI00002")
                                   ? "\n→ 권한 없음: API 주소(v2인지)와, 키를 발급한 앱에 마비노기 영웅전이 등록돼 있는지 확인하세요."
                                   : "")
                               + (ex.Message.Contains("OPENAPI00005") ? "\n→ API 키가 올바르지 않습니다." : "");
        }
        finally
        {
            FetchButton.IsEnabled = true;
        }
    }

    ///<summary>장비의 인챈트·정령작 프리셋을 한 줄로 줄인 문자열</summary>
    private static string Presets(ItemDef it)
        => $"접두 {Cut(it.OwnedPrefix)} · 접미 {Cut(it.OwnedSuffix)} · 정령 {Cut(it.Spirit)}";

    /// <summary>
    /// Joins the values with "/" and shows "-" for a null or empty list.
    /// </summary>
    private static string Cut(List<string>? l) => l is { Count: > 0 } ? string.Join("/", l) : "-";

    ///<summary>조회한 장비로 지금 저장된 장비를 바꾼다 — 착용 장비(Items)를 덮어쓰고, 능력치를 읽었으면 최대·기본 능력치도 바꾼다</summary>
    private void ApplyApi_Click(object sender, RoutedEventArgs e)
    {
        var p = _apiProfile;
        // Requires a fetched profile with at least one item.
        if (p == null || p.Items.Count == 0) { FetchStatus.Text = "먼저 [장비 조회]로 캐릭터를 불러오세요."; return; }
        // Without stats the user must confirm, and the maximum and base then stay as they are.
        if (p.Total == null && MessageBox.Show(
                "능력치를 읽지 못해 캐릭터 기본 스텟은 바꾸지 않습니다. 장비·프리셋만 바꿀까요?",
                "능력치 없음", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The capture makes the backup reflect the screen; the same backup steps as
        // StartBlank_Click follow.
        CaptureLoadout();                                          // 바꾸기 전에 항상 보관(복원용)
        var backup = Path.Combine(DataStore.Dir, "backup");
        Directory.CreateDirectory(backup);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        if (File.Exists(DataStore.ItemsPath)) File.Copy(DataStore.ItemsPath, Path.Combine(backup, "items-" + stamp + ".json"), true);
        DataStore.SaveSettings(_settings);
        File.Copy(DataStore.SettingsPath, Path.Combine(backup, "settings-" + stamp + ".json"), true);

        var header = $"// {_apiName} — 넥슨 API에서 불러옴 ({DateTime.Now:yyyy-MM-dd HH:mm}). "
                     + "기본스텟은 0이고 바꿀 수 없는 부분은 캐릭터 기본 스텟 칸에 들어 있음.\n";
        // Overwrites items.json with the fetched items.
        File.WriteAllText(DataStore.ItemsPath, header + JsonSerializer.Serialize(p.Items, DataStore.Json));
        // The loadout is replaced before LoadItems, so the rebuild restores the fetched choices.
        _settings.Loadout = p.Loadout.ToDictionary(kv => kv.Key, kv => kv.Value);   // 새 장비의 인챈트·정령작 선택부터
        LoadItems();
        if (p.Total != null)
        {
            _loading = true;
            // The checkbox is set under _loading; DeriveBase below then runs once with the new
            // maximum.
            MaxHotSpringCheck.IsChecked = ApiHotSpringCheck.IsChecked == true;       // 조회한 능력치에 온천이 들어 있는지
            _loading = false;
            ShowMaxStats(p.Total);
            // The base comes from the fetched totals minus the new equipped gear and, when
            // checked, the hot spring bonus.
            DeriveBase();                                                            // 장비가 바꼈으니 기본 능력치도 다시 구한다
        }
        // Results computed for the old items are dropped.
        ResultGrid.ItemsSource = null;
        ShowBoard();
        FetchStatus.Text = $"\"{_apiName}\"(으)로 바꿨습니다.";
    }

    ///<summary>창의 입력값을 설정 자료에 담는다(조회만 할 때도 남겨 둔다)</summary>
    private void ReadApiSettings()
    {
        // Values are trimmed before storing; the key is kept in memory even when it is not to be
        // saved.
        _settings.ApiKey = ApiKeyBox.Password.Trim();
        _settings.SaveApiKey = SaveKeyCheck.IsChecked == true;
        _settings.LastCharacter = CharNameBox.Text.Trim();
        _settings.BaseUrl = BaseUrlBox.Text.Trim();
        _settings.IdPath = IdPathBox.Text.Trim();
        _settings.EquipPath = EquipPathBox.Text.Trim();
        _settings.StatPath = StatPathBox.Text.Trim();
    }

    ///<summary>인챈트 후보 범위를 바꾸면 그룹을 다시 만들고 기존 선택은 유지한다.</summary>
    private void OwnedEnchant_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while controls are filled from code.
        if (_loading) return;
        // Captured first because LoadItems rebuilds the groups and restores choices from
        // _settings.
        CaptureLoadout();
        // LoadItems reads this flag when it applies the enchant catalog.
        _settings.OwnedEnchantOnly = OwnedEnchantCheck.IsChecked == true;
        LoadItems();                               // 장비와 선택을 다시 만들고 후보 수를 보여 준다
        ResultGrid.ItemsSource = null;             // 이전 범위로 계산한 결과는 남기지 않는다
        ShowBoard();
        OptimizeStatus.Text = _settings.OwnedEnchantOnly
            ? "인챈트 후보: 장비에 저장된 프리셋만"
            : "인챈트 후보: 부위에 맞는 전체 인챈트(3~5랭크)";
    }

    // ------------------------------------------------------------------
    //  던전
    // ------------------------------------------------------------------

    private void AddDungeon_Click(object sender, RoutedEventArgs e)
    {
        var name = NewDungeonName.Text.Trim();
        if (name.Length == 0) { NewDungeonStatus.Text = "던전 이름을 넣으세요."; return; }
        // Both caps must parse in invariant culture, otherwise nothing is saved.
        if (!double.TryParse(NewDungeonBalance.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var bal)
            || !double.TryParse(NewDungeonCrit.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var crit))
        { NewDungeonStatus.Text = "밸런스 상한·크리 상한을 숫자로 넣으세요."; return; }

        // Grid edits are committed first so the save below includes them.
        CommitDungeonEdits();                          // 표에서 고치는 중인 값도 같이 저장
        var hs = NewDungeonHotSpring.IsChecked == true;
        var exist = _dungeons.FirstOrDefault(d => d.Name == name);
        // Only the first dungeon with that name is replaced, at the same index, with a new object.
        if (exist != null)                             // 이름이 같으면 새로 만들지 않고 고친다
        {
            var i = _dungeons.IndexOf(exist);
            _dungeons[i] = new Dungeon { Name = name, Balance = bal, CritCap = crit, HotSpring = hs };
        }
        else _dungeons.Add(new Dungeon { Name = name, Balance = bal, CritCap = crit, HotSpring = hs });
        // Saves the whole collection, including grid edits committed above.
        DataStore.SaveDungeons(_dungeons);
        NewDungeonStatus.Text = (exist != null ? name + " 수정·저장" : name + " 추가·저장");
        NewDungeonName.Text = NewDungeonBalance.Text = NewDungeonCrit.Text = "";
        // The form resets with the hot spring box checked.
        NewDungeonHotSpring.IsChecked = true;
    }

    private void SaveDungeons_Click(object sender, RoutedEventArgs e)
    {
        CommitDungeonEdits();                          // 셀을 고치던 중이라도 마지막 입력을 같이 저장
        DataStore.SaveDungeons(_dungeons);
        OptimizeStatus.Text = "던전 조건 저장함";
    }

    ///<summary>DataGrid에서 고치던 셀의 값을 ItemsSource에 반영한다(셀 편집 중에는 바인딩이 갱신되지 않음).</summary>
    private void CommitDungeonEdits()
    {
        // The cell commit comes first, then the row commit pushes the row's values into the bound
        // Dungeon.
        DungeonGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DungeonGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// 던전마다 최적 셋팅을 계산한다 — 화면이 멈추지 않도록 백그라운드에서 돌리고 끝나면 결과를 받는다
    /// </summary>
    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        CommitDungeonEdits();
        // Rows with blank names are left out of the run.
        var dungeons = _dungeons.Where(d => !string.IsNullOrWhiteSpace(d.Name)).ToList();
        if (dungeons.Count == 0) { OptimizeStatus.Text = "던전 조건을 먼저 입력하세요."; return; }

        bool onlyEquipped = OnlyEquippedCheck.IsChecked == true;
        // With only-equipped on, each slot offers just its worn item, which may be "none".
        // Otherwise it offers every real candidate, or the worn item when the slot has no real
        // candidates.
        var slots = _loadout.Select(en => (en.Slot, (IReadOnlyList<ItemDef>)(onlyEquipped
            ? [en.Item]
            : en.Candidates.Where(c => !c.IsNone).ToList() is { Count: > 0 } c ? c : [en.Item]))).ToList();
        // All inputs are read on the UI thread before Task.Run, so the background work touches no
        // controls.
        var baseStats = BaseStats();
        bool hotSpring = HotSpringCheck.IsChecked == true;

        OptimizeButton.IsEnabled = false;
        OptimizeStatus.Text = "계산 중…";
        var sw = Stopwatch.StartNew();
        try
        {
            // The hot spring bonus is added only when the global box and the dungeon's own flag
            // are both set.
            var rows = await Task.Run(() => dungeons.Select(d => new ResultRow
            {
                Dungeon = d,
                Result = Optimizer.Run(
                    hotSpring && d.HotSpring ? baseStats + HotSpring.Stats : baseStats,
                    slots, d.Balance, d.CritCap),
                HotSpringApplied = hotSpring && d.HotSpring,
            }).ToList());
            ResultGrid.ItemsSource = rows;
            // Selecting the first row raises SelectionChanged, which draws the board.
            if (rows.Count > 0) ResultGrid.SelectedIndex = 0;
            var max = MaxInput();
            // Warns when all four maximum values are 0, because the base was then derived from
            // nothing.
            OptimizeStatus.Text = $"{rows.Count}개 던전 계산 ({sw.ElapsedMilliseconds} ms). 만족 {rows.Count(r => r.Result.Satisfied)}개"
                                  + (max.Crit == 0 && max.Balance == 0 && max.AtkSpeed == 0 && max.Atk == 0
                                      ? "\n※ 캐릭터 최대 능력치가 비어 있습니다 — [캐릭터 셋팅] 탭에 입력해야 정확합니다." : "");
        }
        finally { OptimizeButton.IsEnabled = true; }
    }

    private void ResultGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowBoard();

    ///<summary>고른 던전의 결과를 셋팅 보드에 띄운다 — 지금 착용 중인 선택과 함께 보여 준다</summary>
    private void ShowBoard()
    {
        // Without a selected result, the board shows the placeholder title and text and an empty
        // list.
        if (ResultGrid.SelectedItem is not ResultRow r) { BoardTitle.Text = "착용 장비 슬롯 설정"; BoardSummary.Text = "왼쪽에서 [최적 셋팅 계산]을 누른 뒤 던전을 고르세요."; BoardList.ItemsSource = null; return; }

        var d = r.Dungeon;
        var total = r.Result.Total;
        string status = r.Result.Satisfied ? "상한 모두 채움" : "상한 미달 — 밸런스 → 크리티컬 순으로 최대한 채운 뒤 공격속도 최대 (" + r.Status + ")";
        BoardTitle.Text = d.Name + " 셋팅";
        BoardSummary.Text = $"{status}{(r.HotSpringApplied ? " · 온천 포함" : " · 온천 없음")}\n"
                            + $"크리티컬 {StatBlock.Num(total.Crit)} / {StatBlock.Num(d.CritCap)}    "
                            + $"밸런스 {StatBlock.Num(total.Balance)} / {StatBlock.Num(d.Balance)}    "
                            + $"공격속도 {StatBlock.Num(total.AtkSpeed)}    공격력 {total.Atk.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)}";

        // Maps slot to group name to chosen name; picks without a group are item-only and skipped.
        var choices = r.Result.Picks.GroupBy(p => p.Slot)
            .ToDictionary(g => g.Key, g => g.Where(p => p.Group != null)
                                            .ToDictionary(p => p.Group!.Name, p => p.Choice.Name));
        // The first pick of each slot carries the item the optimizer chose for it.
        var current = r.Result.Picks.GroupBy(p => p.Slot)
            .Select(g => (g.Key, g.First().Item)).ToList();
        // The current selections are passed too, so the board can set them beside the result.
        var loadout = _loadout.ToDictionary(en => en.Slot,
            en => en.Groups.Where(g => g.Selected != null)
                .ToDictionary(g => g.Group.Name, g => g.Selected!.Name));
        BoardList.ItemsSource = SlotBoard.Build(current, choices, loadout, KnownEnchant);
    }

    ///<summary>오른쪽 보드에 보이는 셋팅(장비 선택 + 인챈트)을 캐릭터 셋팅에 적용한다</summary>
    private void ApplyResult_Click(object sender, RoutedEventArgs e)
    {
        if (ResultGrid.SelectedItem is not ResultRow r) return;

        // Picks from slots not in the loadout are ignored.
        foreach (var bySlot in r.Result.Picks.GroupBy(p => p.Slot))
        {
            var entry = _loadout.FirstOrDefault(x => x.Slot == bySlot.Key);
            if (entry == null) continue;
            // The item is assigned before its groups' choices are selected.
            entry.Item = bySlot.First().Item;           // 이 칸이 입을 장비

            foreach (var p in bySlot.Where(p => p.Group != null))
                entry.Select(p.Group!, p.Choice);
        }

        OptimizeStatus.Text = $"\"{r.Name}\" 셋팅을 캐릭터 셋팅에 적용했습니다.";
        // The applied setup goes into _settings.Loadout so rebuilds and the closing save keep it.
        CaptureLoadout();
        RefreshSetupBoard();
        ShowBoard();
    }

    // ------------------------------------------------------------------
    //  종료 시 저장
    // ------------------------------------------------------------------

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        ReadApiSettings();
        // The key is blanked in the saved settings unless the save box was checked.
        if (_settings.SaveApiKey == false) _settings.ApiKey = "";
        _settings.MaxStats = MaxInput();
        _settings.MaxIncludesHotSpring = MaxHotSpringCheck.IsChecked == true;
        // Saved as an empty block so the constructor's legacy merge adds nothing on the next
        // start.
        _settings.BonusStats = new StatBlock();
        _settings.OnlyEquipped = OnlyEquippedCheck.IsChecked == true;
        _settings.OwnedEnchantOnly = OwnedEnchantCheck.IsChecked == true;
        _settings.HotSpring = HotSpringCheck.IsChecked == true;
        // Selections made since the last capture are stored before saving.
        CaptureLoadout();
        // A cell still being edited is committed, so its value is saved.
        CommitDungeonEdits();
        // A failed save only shows a message; the window still closes.
        try { DataStore.SaveSettings(_settings); DataStore.SaveDungeons(_dungeons); }
        catch (Exception ex) { MessageBox.Show("저장 실패: " + ex.Message); }
    }
}
