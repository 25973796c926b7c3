// Stand-in for StarLevelSystem's public API: it keeps each creature's modifiers (name to type),
// lists the modifiers it knows per type (Major = 0, Minor = 1, Boss = 2) and refuses any other.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace StarLevelSystem;

public static class API
{
    static readonly string[][] Known =
    {
        new[] { "Brutal", "ElementalChaos", "Fire", "Frost", "Poison", "Lightning", "Splitter", "SoulEater", "ResistPierce", "ResistSlash", "ResistBlunt" },
        new[] { "ResistFire", "ResistFrost", "ResistPoison", "ResistSpirit", "FireNova", "PoisonNova", "Lootbags", "Alert", "Big", "Fast", "StaminaDrain", "Evolving", "EitrDrain" },
        new string[0],
    };
    static readonly ConditionalWeakTable<Character, Dictionary<string, int>> Creatures = new();

    public static bool IsAvailable => true;
    public static List<string> GetPossibleModifiers(int modifierType) => modifierType is >= 0 and < 3 ? new(Known[modifierType]) : new();
    public static Dictionary<string, int> GetCreaturesModifiers(Character creature) => new(Creatures.GetOrCreateValue(creature));
    public static bool AddModifierToTargetCreature(Character creature, string modifierName, int modifierType, bool update = true)
    {
        if (creature == null || !GetPossibleModifiers(modifierType).Contains(modifierName)) return false;
        Creatures.GetOrCreateValue(creature)[modifierName] = modifierType;
        return true;
    }
}
