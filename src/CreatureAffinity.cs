namespace SeasonalSLSBridge;

/// <summary>
/// The one natural element a creature belongs to; Neutral, the default, adds no affinity rules.
/// </summary>
internal enum CreatureAffinity{Neutral,Cold,Fire,Poison,Spirit,Arcane}
