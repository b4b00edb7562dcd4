/*
 * Runs the equipment lookup end to end against ApiStub on loopback. ApiFixture starts the server,
 * fetches 테스터's equipment and stats once and keeps the raw JSON. Each test either turns that JSON
 * into an ApiCharacter through ApiProfile.Build or parses it directly. The tests cover the mapping
 * to slots, enchants and spirits, a round trip through DataStore.ParseItems and
 * EnchantCatalog.Apply, the error codes the server answers with, and the helpers ParseEquipment,
 * Match and ParseStats.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using HeroesGearSetter;
using Xunit;

/// <summary>Starts the API stand-in on a free loopback port and fetches 테스터 as Fetch_Click does.</summary>
public sealed class ApiFixture : IDisposable
{
    readonly HttpListener _stub;
    public AppSettings Settings { get; }
    public List<EnchantDef> Enchants { get; }
    public string Ocid = "", EquipJson = "", StatJson = "";

    public ApiFixture()
    {
        // Binding to port 0 makes the OS pick a free loopback port. The probe is stopped again so
        // that ApiStub can listen on that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The key passed here must equal Settings.ApiKey, because the server answers any other
        // x-nxopen-api-key with OPENAPI00005.
        _stub = ApiStub.Start(port, "test-key");
        Settings = new AppSettings { BaseUrl = $"http://127.0.0.1:{port}/", ApiKey = "test-key" };
        // The enchant catalogue comes from the sample CSV embedded in the app's assembly, so the
        // tests do not depend on a data directory.
        using var sample = typeof(DataStore).Assembly.GetManifestResourceStream("HeroesGearSetter.SampleData.enchants.csv")!;
        Enchants = EnchantCatalog.ParseCsv(new StreamReader(sample).ReadToEnd());
        (Ocid, EquipJson) = NexonApi.FetchEquipmentAsync(Settings, "테스터").GetAwaiter().GetResult();
        // The stat answer is a separate request that uses the ocid the equipment fetch returned.
        // The constructor cannot await, so both calls block on GetResult.
        StatJson = NexonApi.GetAsync(Settings, Settings.StatPath, "ocid", Ocid).GetAwaiter().GetResult();
    }

    public ApiCharacter Build()
    {
        // Each call parses the stored strings anew, so every test builds its ApiCharacter from the
        // same fetched answers.
        using var equip = JsonDocument.Parse(EquipJson);
        using var stat = JsonDocument.Parse(StatJson);
        return ApiProfile.Build(equip.RootElement, stat.RootElement, Enchants);
    }

    /// <summary>
    /// Closing the listener makes the server's pending GetContextAsync throw, which ends its
    /// request loop.
    /// </summary>
    public void Dispose() => _stub.Close();
}

/// <summary>
/// As an IClassFixture, ApiFixture is created once and shared by every test in this class, so the
/// server starts and the fetch runs only once.
/// </summary>
public class ApiTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public void FetchedCharacterIsMappedToSlotsEnchantsAndSpirits()
    {
        var p = api.Build();

        Assert.Equal("ocid-0001", api.Ocid);
        Assert.Equal(["무기", "보조장비", "투구", "상의", "반지1", "반지2"], p.Items.Select(i => i.Slot));   // the Cash item is dropped
        var weapon = p.Loadout["무기"];
        Assert.Equal("연습용 장검", weapon.Item);
        Assert.Equal("날카로운 (5랭크)", weapon.Choices["인챈트 접두"]);
        Assert.Equal("폭풍 (5랭크)", weapon.Choices["인챈트 접미"]);
        Assert.Equal("밸런스+3", weapon.Choices["정령작"]);
        Assert.Equal(["크리티컬+2", "밸런스+3"], p.Items[0].Spirit);

        var shield = p.Items[1];
        Assert.Equal(["이름 모를 별 (수치 미상·고정)"],
            shield.Options.Single(g => g.Name == "인챈트 접미").Choices.Select(c => c.Name));
        Assert.Equal(["나무 방패: 이름 모를 별"], p.FixedUnknown);

        // Subtracting FixedBase from Total gives crit 12.5 − 10.5 = 2, balance 88 − 81 = 7 and
        // speed 20 − 14 = 6. Atk is unchanged, so none of the subtracted enchants or spirits adds
        // attack.
        Assert.Equal((12.5, 88.0, 20.0, 1234.0), (p.Total!.Crit, p.Total.Balance, p.Total.AtkSpeed, p.Total.Atk));
        // Less the active enchants 날카로운, 폭풍, 수호의, 신속한, 번개, 균형 잡힌 and the spirit 밸런스+3.
        Assert.Equal((10.5, 81.0, 14.0, 1234.0), (p.FixedBase.Crit, p.FixedBase.Balance, p.FixedBase.AtkSpeed, p.FixedBase.Atk));
    }

    [Fact]
    public void AppliedCharacterKeepsItsSavedChoices()
    {
        var p = api.Build();

        // ApplyApi_Click writes items.json from the profile; LoadItems reads it back through Apply.
        var items = DataStore.ParseItems("// header\n" + JsonSerializer.Serialize(p.Items, DataStore.Json));
        // A fresh AppSettings supplies the default OwnedEnchantOnly. That is true in
        // DataStoreTests, so only owned and candidate names are offered.
        EnchantCatalog.Apply(items, api.Enchants, new AppSettings().OwnedEnchantOnly);

        // Each saved choice must still be offered by the slot's groups after the round trip,
        // otherwise applying the profile would lose it.
        foreach (var (slot, saved) in p.Loadout)
        {
            var item = items.Single(i => i.Slot == slot);
            Assert.Equal(saved.Item, item.Name);
            var entry = new SlotEntry(slot, [ItemDef.None(slot), item]) { Item = item };
            foreach (var (group, choice) in saved.Choices)
                Assert.Contains(entry.Groups, g => g.Group.Name == group && g.Group.Choices.Any(c => c.Name == choice));
        }
        var weapon = items[0].Options;
        // Owned-only mode yields exactly these two prefixes for the weapon, with no 없음 choice.
        Assert.Equal(["날카로운 (5랭크)", "정교한 (4랭크)"], weapon.Single(g => g.Name == "인챈트 접두").Choices.Select(c => c.Name));
        // The spirit name 밸런스+3 is parsed into a Balance of 3 in the choice's stats.
        Assert.Equal(3, weapon.Single(g => g.Name == "정령작").Choices.Single(c => c.Name == "밸런스+3").Stats.Balance);
    }

    [Fact]
    public async Task WrongKeyOrUnknownCharacterFailsWithTheApiError()
    {
        // Same server with a wrong key, so the failure comes from the key check and not from the
        // lookup.
        var wrongKey = new AppSettings { BaseUrl = api.Settings.BaseUrl, ApiKey = "nope" };
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => NexonApi.FetchEquipmentAsync(wrongKey, "테스터"));
        Assert.Contains("OPENAPI00005", ex.Message);
        Assert.Contains("HTTP 400", ex.Message);

        // With the right key but an unknown name, the server rejects the name lookup with
        // OPENAPI00004.
        ex = await Assert.ThrowsAsync<HttpRequestException>(() => NexonApi.FetchEquipmentAsync(api.Settings, "없는 캐릭터"));
        Assert.Contains(ApiStub.BadParameter, ex.Message);
    }

    [Fact]
    public void ParseEquipmentReadsActivePresetsAndMatchFindsCatalogueItems()
    {
        using var doc = JsonDocument.Parse(api.EquipJson);
        var rows = NexonApi.ParseEquipment(doc.RootElement);

        // ParseEquipment returns 7 rows, while the built profile holds only 6 items.
        Assert.Equal(7, rows.Count);
        Assert.Equal(("Right Hand", "연습용 장검", "날카로운", "폭풍"), (rows[0].Slot, rows[0].Name, rows[0].Prefix, rows[0].Suffix));
        Assert.Equal(("Upper", ""), (rows[4].Slot, rows[4].Prefix));

        List<ItemDef> catalogue = [new() { Name = "은반지", Slot = "반지1" }, new() { Name = "은반지", Slot = "반지2" }, new() { Name = "장검", Slot = "무기" }];
        // An exact slot match wins over the earlier item of the same name in 반지1.
        Assert.Same(catalogue[1], NexonApi.Match(catalogue, "반지2", "은반지"));
        // The API slot name Right Finger resolves to the first 은반지, the one in 반지1.
        Assert.Same(catalogue[0], NexonApi.Match(catalogue, "Right Finger", "은반지"));
        // With no slot given, the API name 연습용 장검 still finds the catalogue's 장검.
        Assert.Same(catalogue[2], NexonApi.Match(catalogue, "", rows[0].Name));
        Assert.Null(NexonApi.Match(catalogue, "", "금반지"));
    }

    [Fact]
    public void ParseStatsReadsFormattedValuesAndKindSkipsResistance()
    {
        // The values mix formats: a thousands comma, a percent sign, a raw JSON number, and a
        // resistance name that also contains 크리티컬.
        using var doc = JsonDocument.Parse("""{"stat": [{"stat_name": "공격력", "stat_value": "1,234"}, {"stat_name": "크리티컬 확률", "stat_value": "12.5%"}, {"stat_name": "크리티컬 저항", "stat_value": "30"}, {"stat_name": "Attack Speed", "stat_value": 7}]}""");

        var s = ApiProfile.ParseStats(doc.RootElement)!;

        Assert.Equal((1234.0, 12.5, 7.0), (s.Atk, s.Crit, s.AtkSpeed));
        // Because Kind returns null for 크리티컬 저항, its 30 does not reach Crit, which stays 12.5.
        Assert.Null(ApiProfile.Kind("크리티컬 저항"));
        // A list whose only stat has no tracked kind yields null rather than an all-zero block.
        Assert.Null(ApiProfile.ParseStats(JsonDocument.Parse("""{"stat": [{"stat_name": "방어력", "stat_value": "3"}]}""").RootElement));
    }
}
