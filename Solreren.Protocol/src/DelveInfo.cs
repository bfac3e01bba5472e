namespace Solreren.Protocol;

/// <summary>Snapshot of the dungeon-delving phase.</summary>
/// <param name="Sickness">0 if healthy, otherwise points deep.</param>
/// <param name="Arms">Weapons carried; index 0 is in hand, empty if unarmed.</param>
public sealed record DelveInfo(
    string Dungeon, string Rank, int Level, string Mode, string End,
    int W, int H, string[] Map, int ExitX, int ExitY,
    int Round, int TurnOf, bool YourTurn, int Moves, bool ActionLeft,
    bool BonusLeft, int Potions, bool BossDead, int[] Order,
    DelveFighter[] Fighters, DelveAction[] Actions, DelveEventLine[] Events,
    string[] Log,
    string? Result = null, string? Next = null, int You = 0,
    string Kind = "dungeon", int Depth = 1, int Floors = 1,
    bool GuardDead = false, int DownX = -1, int DownY = -1, int FloorLevel = 0,
    DelveLootLine[]? Loot = null, bool ShortRest = false,
    bool LongRest = false,
    int Bread = 0, string? Found = null,
    int Leader = -1, int TurnSeconds = 0, bool Coop = false, bool Following = false,
    long Seq = 0L,
    string Scene = "",
    // A toll, when the game levies one; zero when there's nothing.
    long Toll = 0L, string? TollText = null, bool CanPay = false,
    int Survive = 0, bool Edges = false, bool NoRetreat = false, bool Beaten = false, bool CaptiveFree = false,
    DelveDraught[]? Draughts = null, int Sickness = 0,
    DelveGear[]? Gear = null, string[]? Arms = null,
    bool Dark = false, string[]? Sight = null, DelveLightLine[]? Lights = null, int[]? Eyes = null,
    string? Ambient = null,
    // The day's hour and the land's weather and season.
    int Hour = 12, string? Core = null, string? CoreNote = null, string? Land = null,
    string? Season = null, float Snow = 0f, string? Sky = null);
