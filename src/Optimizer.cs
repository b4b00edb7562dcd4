namespace HeroesGearSetter;

/// <summary>재귀 탐색 한 칸 — 이 슬롯에서 고른 아이템과 변경옵션 선택.
/// Group/Choice가 null이면 변경옵션 없이 아이템만 고른 것, Prev는 앞 단계로 이어지는 연결 리스트.</summary>
public sealed record PickNode(string Slot, ItemDef Item, OptionGroup? Group, OptionChoice? Choice, PickNode? Prev);

public sealed class OptimizeResult
{
    public StatBlock Total { get; init; } = new();
    /// <summary>
    /// Satisfied says whether the goals were met, which can be false even when Found is true.
    /// </summary>
    public bool Satisfied { get; init; }
    public bool Found { get; init; }
    /// <summary>탐색한 상태 수</summary>
    public long StatesVisited { get; init; }
    public List<PickNode> Picks { get; init; } = new();
}
