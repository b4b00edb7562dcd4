namespace HeroesGearSetter;

/// <summary>One entry of a choice list: the stored value and the text shown for it.</summary>
public sealed record DropItem(string Value, string Label);
