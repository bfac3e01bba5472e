namespace Solreren.Protocol;

/// <summary>One fighter as the watcher sees them.</summary>
public sealed record DelveFighter(
    int Id, string Name, string What, string Side, int Level,
    int X, int Y, int Hp, int HpMax, int Mp, int MpMax, int Sp, int SpMax,
    bool Alive, bool Awake, bool Boss, bool Elite, int Shield,
    string State, string Family, int Reach,
    bool Keeper = false, string[]? Lingering = null, int[]? Danger = null, string? Gathering = null,
    bool Player = false, bool Away = false,
    string[]? Boons = null,
    string? Role = null, string? Race = null, int Sex = -1, bool Caster = false,
    string? Kin = null,
    string? Hands = null, string? Carry = null);
