/*
 * Fetches a character's equipment over HTTP and turns it into rows paired with known items. A name
 * request returns JSON that is searched for an ocid, which then fills the equipment request; both
 * go through GetAsync with the key and path templates from AppSettings. ParseEquipment finds the
 * equipment objects by property-name patterns at any depth, not by fixed paths, and reads each
 * enchant from the preset in use. Match then pairs each row's name and slot with an ItemDef.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace HeroesGearSetter;

public static class NexonApi
{
    /// <summary>
    /// One static client serves every request; a request running past 20 seconds throws
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<string> GetAsync(AppSettings s, string pathTemplate, string placeholder, string value)
    {
        // Replace binds to the trimmed path only, so e.g. name "A B" in
        // "heroes/v2/id?character_name={name}" becomes "A%20B" before the base is prepended;
        // without the placeholder the value is not sent.
        string url = s.BaseUrl.TrimEnd('/') + "/" + pathTemplate.TrimStart('/')
            .Replace("{" + placeholder + "}", Uri.EscapeDataString(value));
        using HttpRequestMessage req = new(HttpMethod.Get, url);
        req.Headers.Add("x-nxopen-api-key", s.ApiKey);
        using HttpResponseMessage res = await Http.SendAsync(req);
        // The body is read before the status check so the error message can include the server's
        // reply.
        string body = await res.Content.ReadAsStringAsync();
        // The message keeps only the part of the URL before "?", so the name or ocid in the query
        // is left out.
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)res.StatusCode} {url.Split('?')[0]}\n{body}");
        return body;
    }

    /// <summary>캐릭터 이름 → ocid → 장비 JSON 문자열</summary>
    public static async Task<(string ocid, string equipJson)> FetchEquipmentAsync(AppSettings s, string characterName)
    {
        string idJson = await GetAsync(s, s.IdPath, "name", characterName);
        using JsonDocument idDoc = JsonDocument.Parse(idJson);
        // Takes the first string "ocid" found anywhere in the reply; without one, throws with the
        // full reply text.
        string ocid = FindString(idDoc.RootElement, "ocid")
            ?? throw new InvalidOperationException("응답에서 ocid를 찾지 못했습니다.\n" + idJson);
        string equip = await GetAsync(s, s.EquipPath, "ocid", ocid);
        return (ocid, equip);
    }

    /// <summary>어떤 깊이든 name 필드의 문자열 값을 재귀적으로 찾기</summary>
    public static string? FindString(JsonElement e, string name)
    {
        // For objects, direct properties are checked before any nesting, so
        // {"a":{"ocid":"x"},"ocid":"y"} yields "y"; a matching name with a non-string value is
        // skipped but still searched inside.
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    if (p.NameEquals(name) && p.Value.ValueKind == JsonValueKind.String)
                        return p.Value.GetString();
                }
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    string? r = FindString(p.Value, name);
                    if (r != null) return r;
                }

                break;
            // Array elements are searched in order and the first hit wins.
            case JsonValueKind.Array:
                foreach (JsonElement el in e.EnumerateArray())
                {
                    string? r = FindString(el, name);
                    if (r != null) return r;
                }

                break;
        }

        // Scalars, and containers with no match, give null.
        return null;
    }

    /// <summary>장비 JSON에서 슬롯/아이템명과 접두/접미 인챈트 문자열을 긁어낸다</summary>
    public static List<ApiEquipRow> ParseEquipment(JsonElement root)
    {
        List<ApiEquipRow> rows = new();
        // Empty result when no array in the document holds an object.
        JsonElement? arr = FindObjectArray(root);
        if (arr == null) return rows;

        foreach (JsonElement item in arr.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            string slot = "", name = "";
            foreach (JsonProperty p in item.EnumerateObject())
            {
                // Only string values are read, so nested objects such as item_option are left to
                // Enchant.
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                string ln = p.Name.ToLowerInvariant();
                string v = p.Value.GetString() ?? "";
                // The first string property whose lowercased name contains "slot" or "part"
                // becomes the slot; continue keeps it from also setting the name.
                if (slot.Length == 0 && (ln.Contains("slot") || ln.Contains("part")))
                {
                    slot = v;
                    continue;
                }

                // An exact "item_name" overrides any earlier match; otherwise the first property
                // containing "name" is kept.
                if (ln == "item_name") name = v;
                else if (name.Length == 0 && ln.Contains("name")) name = v;
            }

            // Only elements with neither a slot nor a name are dropped; a row may carry just one
            // of them.
            if (name.Length == 0 && slot.Length == 0) continue;

            rows.Add(new ApiEquipRow
            {
                Slot = slot,
                Name = name,
                Prefix = Enchant(item, "prefix"),
                Suffix = Enchant(item, "suffix"),
            });
        }

        return rows;
    }

    /// <summary>
    /// Reads item_option.{kind}_enchant_use_preset_no, then the string at
    /// {kind}_enchant_preset_{n}; e.g. "prefix" with preset "2" reads prefix_enchant_preset_2, and
    /// anything missing or non-string gives "".
    /// </summary>
    private static string Enchant(JsonElement item, string kind)
    {
        if (!item.TryGetProperty("item_option", out JsonElement opt)
            || opt.ValueKind != JsonValueKind.Object)
            return "";
        int preset = 1;
        if (opt.TryGetProperty(kind + "_enchant_use_preset_no", out JsonElement p))
        {
            // 사용 중인 프리셋 번호는 숫자든 문자열이든 읽고, 없거나 잘못되면 프리셋 1
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int n) && n > 0) preset = n;
            else if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out int n2) && n2 > 0) preset = n2;
        }
        string key = $"{kind}_enchant_preset_{preset}";
        if (!opt.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    /// <summary>배열 중 원소가 object인 첫 번째 배열</summary>
    private static JsonElement? FindObjectArray(JsonElement e)
    {
        // Returns the whole array once any element is an object; the search descends only into
        // object properties, depth-first in property order, not into arrays nested in arrays.
        switch (e.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (JsonElement el in e.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.Object) return e;
                break;
            case JsonValueKind.Object:
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    JsonElement? r = FindObjectArray(p.Value);
                    if (r != null) return r;
                }
                break;
        }

        return null;
    }

    /// <summary>장비 이름(+가능하면 슬롯)으로 아이템 사전의 ItemDef를 찾는다</summary>
    public static ItemDef? Match(IEnumerable<ItemDef> items, string apiSlot, string apiName)
    {
        if (string.IsNullOrWhiteSpace(apiName)) return null;
        // Materialized once because up to three passes follow.
        List<ItemDef> list = items.ToList();
        // Tries exact name with matching slot (an empty slot matches any), then exact name alone,
        // then containment either way, preferring the longest item name: for "Sword +5", item
        // "Sword +" beats "Sword".
        return list.FirstOrDefault(i => i.Name == apiName && (apiSlot.Length == 0 || i.Slot == apiSlot))
               ?? list.FirstOrDefault(i => i.Name == apiName)
               ?? list.Where(i => apiName.Contains(i.Name) || i.Name.Contains(apiName))
                      .OrderByDescending(i => i.Name.Length).FirstOrDefault();
    }
}
