using System.Text.Json.Serialization;

namespace Solreren.Protocol;

/// <summary>The player's character sheet as it travels the wire. Xp and XpNext carry the experience toward the next level.</summary>
public sealed record CharacterSheet(long Id, string Name, string Race, string Sex, int Age, int Level, long Xp, long XpNext,
    string Class, string Rarity, string Occupation, string Home, string Faith, int Hp, int HpMax, int Mp, int MpMax, int St,
    int StMax, StatLine[] Stats, string[] Skills, long Copper, string Purse, string Wound, string Status,
    // Where the character lodges, if anywhere (defaulted so a sheet without it still deserializes).
    // StayAt is the square of that lodging (default -1 when there is none).
    string Stay = null, ItemLine[] Goods = null, float Carried = 0, float Capacity = 0, StatusInfo System = null, int StayAt = -1,
    // The village's people, and where the speaking house is with its welcome, tagged WelcomeGood when warm.
    // All default so a sheet without them still deserializes.
    string People = null, string Welcome = null, bool WelcomeGood = false);
