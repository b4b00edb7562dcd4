namespace HeroesGearSetter
{
    /// <summary>
    /// 인챈트 1개. 수치는 CSV에서 온다(패치로 바뀌면 파일만 교체).
    /// 코드에 내장한 수치는 없다.
    /// </summary>
    public sealed class EnchantDef
    {
        public int Rank { get; init; }   // 0이면 직접 입력한 행
        /// <summary>콤보에 보이는 줄. 같은 이름이 랭크마다 있으니 Name으로는 구분이 안 된다.</summary>
        public string ChoiceName => Rank > 0 ? $"{Name} ({Rank}랭크)" : Name + " (직접)";
        public string Kind { get; init; } = "";          // 접두 / 접미
        public string Name { get; init; } = "";          // 인챈트이름
        public string Target { get; init; } = "";        // 대상
        /// <summary>인챈트가 주는 4개 스탯.</summary>
        public StatBlock Stats { get; init; } = new();
        public string Crit => Cell(Stats.Crit);
        public string Balance => Cell(Stats.Balance);
        public string AtkSpeed => Cell(Stats.AtkSpeed);
        public string Atk => Cell(Stats.Atk);
        public string Extra { get; init; } = "";         // 부여하는 효과
        public HashSet<string> Parts { get; init; } = new();  // 붙일 수 있는 장비 부위 (비면 불명)
        public string Date { get; init; } = "";          // 변경일 + 상세
        /// <summary>
        /// An empty Parts set shows a notice rather than an empty string.
        /// </summary>
        public string PartsText => Parts.Count > 0 ? string.Join(", ", Parts) : "(부위 불명 — 장비에 안 붙음)";

        /// <summary>
        /// Values under 1e-9 in size show as an empty cell; positive ones get a leading "+".
        /// </summary>
        private static string Cell(double v) => Math.Abs(v) < 1e-9 ? "" : (v > 0 ? "+" : "") + StatBlock.Num(v);
    }
}
