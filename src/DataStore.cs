/*
 * Keeps the app's data in a "data" folder next to the executable and loads and saves the JSON and
 * CSV files there. EnsureSamples fills in missing files from embedded samples. Item parsing
 * rejects rows without a name or slot and fills in null members. Dungeon and settings loads fall
 * back to defaults on any read or parse error. Saves write indented JSON with Korean text left
 * unescaped.
 */
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HeroesGearSetter
{
    /// <summary>
    /// items.json / enchants.csv / dungeons.json을 데이터 폴더에서 읽는다.
    /// 최초 실행 시 샘플을 풀어 둔다 — 계산은 이 데이터로만 한다.
    /// 패치로 옵션이 바뀌면 이 파일들을 갈아 끼우면 된다(코드 수정 불필요).
    /// </summary>
    public static class DataStore
    {
        /// <summary>
        /// These shared options accept comments and trailing commas, so hand-edited files still
        /// parse.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // 한글이 \uXXXX로 안 풀리게
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        public static string Dir => Path.Combine(AppContext.BaseDirectory, "data");
        public static string ItemsPath => Path.Combine(Dir, "items.json");
        public static string DungeonsPath => Path.Combine(Dir, "dungeons.json");
        public static string EnchantsPath => Path.Combine(Dir, "enchants.csv");
        public static string SettingsPath => Path.Combine(Dir, "settings.json");

        public static void EnsureSamples()
        {
            Directory.CreateDirectory(Dir);
            foreach (var name in new[] { "items.json", "dungeons.json", "enchants.csv" })
            {
                string target = Path.Combine(Dir, name);
                // Existing files are never overwritten, so user edits survive. A missing embedded
                // resource is skipped.
                if (File.Exists(target)) continue;
                using var stream = typeof(DataStore).Assembly.GetManifestResourceStream("HeroesGearSetter.SampleData." + name);
                if (stream == null) continue;
                using var fs = File.Create(target);
                stream.CopyTo(fs);
            }
        }

        public static List<ItemDef> LoadItems()
            => ParseItems(File.Exists(ItemsPath) ? File.ReadAllText(ItemsPath) : "[]");

        /// <summary>파싱 + 엔진이 가정하는 모양으로 보강. 깨진 행은 파일 탓으로 돌리고 고치지 않는다.</summary>
        public static List<ItemDef> ParseItems(string json)
        {
            // A JSON "null" document gives an empty list.
            var items = JsonSerializer.Deserialize<List<ItemDef>>(json, Json) ?? [];
            for (int i = 0; i < items.Count; i++)
            {
                // Errors report a 1-based position, so a missing name on the first entry is
                // reported as "1번째".
                var it = items[i];
                // 이름/슬롯이 없으면 나중의 옵션 이름 생성·조회가 null에서 터진다.
                if (string.IsNullOrWhiteSpace(it.Name))
                    throw new InvalidDataException($"{i + 1}번째 장비에 \"이름\"이 없습니다.");
                if (string.IsNullOrWhiteSpace(it.Slot))
                    throw new InvalidDataException($"\"{it.Name}\"에 \"슬롯\"이 없습니다.");
                // Null Base, Options, Choices and choice Stats are replaced with empty instances,
                // so later code can enumerate and add without null checks.
                it.Base ??= new StatBlock();
                it.Options ??= [];
                foreach (var g in it.Options)
                {
                    g.Choices ??= [];
                    foreach (var c in g.Choices) c.Stats ??= new StatBlock();
                }
            }
            return items;
        }

        public static List<EnchantDef> LoadEnchants()
            => File.Exists(EnchantsPath) ? EnchantCatalog.ParseCsv(File.ReadAllText(EnchantsPath)) : [];

        public static List<Dungeon> LoadDungeons()
            => Load(DungeonsPath, new List<Dungeon>());

        /// <summary>
        /// Dungeons with blank names are dropped before saving.
        /// </summary>
        public static void SaveDungeons(IEnumerable<Dungeon> d)
            => Save(DungeonsPath, d.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList());

        public static AppSettings LoadSettings()
            => Load(SettingsPath, new AppSettings());

        public static void SaveSettings(AppSettings s) => Save(SettingsPath, s);

        /// <summary>읽기 실패해도 기본값으로 계속 간다 — 손 편집 JSON이 깨졌을 때 앱이 안 뜨면 안 된다.</summary>
        private static T Load<T>(string path, T fallback)
        {
            // A missing file, a JSON null or any exception returns the caller's fallback.
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? fallback
                    : fallback;
            }
            catch { return fallback; }
        }

        private static void Save<T>(string path, T value)
        {
            // The folder is created first, so saving works even when it does not exist yet.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
        }
    }
}
