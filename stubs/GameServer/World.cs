// A stand-in for the game's server: the world it holds, read from world.json beside it.
using System.Text.Json;
using Solreren.Protocol;

namespace Solreren.GameServer;

/// <summary>
/// The world as world.json gives it, one property a top-level section. A later part adds its own
/// sections as properties in its own part of this class.
/// </summary>
public sealed partial class World
{
    public string Name { get; set; } = "";
    public RaceDef[] Races { get; set; } = [];
    public ClassDef[] Classes { get; set; } = [];
    public QuestionDef[] Questions { get; set; } = [];
    public TownDef[] Towns { get; set; } = [];
    public ReleaseNote[] Notes { get; set; } = [];

    /// The attributes, in the order of the sheet's stat lines and of a piece of gear's bonuses.
    public static readonly string[] Stats = ["STR", "DEX", "VIT", "INT", "WIS", "CHA", "PER", "LUK"];
    public static readonly string[] StatNames = ["Strength", "Dexterity", "Vitality", "Intelligence", "Wisdom", "Charisma", "Perception", "Luck"];

    public static World Load(string path) => JsonSerializer.Deserialize<World>(File.ReadAllText(path), Wire.Json)!;

    public TownDef? Town(int id) => Array.Find(Towns, t => t.Scene.Id == id);
    public RaceDef Race(int id) => Array.Find(Races, r => r.Id == id)!;
    public ClassDef Class(int id) => Array.Find(Classes, c => c.Id == id)!;

    /// "STR +1, INT -1": attribute changes as the creation screens show them.
    public static string Mods(Dictionary<string, int> d) =>
        d.Count == 0 ? "none" : string.Join(", ", d.Select(p => $"{p.Key} {p.Value:+0;-0}"));
}

/// A people: what they live, the age they arrive at, what they add to health, mana, stamina and attributes.
public sealed record RaceDef(int Id, string Name, string Blurb, int Lifespan, int Age, int Hp, int Mp, int St,
    Dictionary<string, int> Stats, TraitShown[] Traits);

/// A class; one whose answers lean to it fewer than Needs times is not offered.
public sealed record ClassDef(int Id, string Name, string Rarity, string Role, string Description, string Leans,
    string[] Abilities, string? Element, int Hp, int Mp, int St, int Needs);

/// A question of the life before the guild; each answer says a line of that life, what it added, and the classes it leans to.
public sealed record QuestionDef(int Id, string Text, AnswerDef[] Answers);
public sealed record AnswerDef(string Text, string Life, Dictionary<string, int> Grew, string[] Leans);

/// A town to arrive in: its land for the chooser, and its scene as the client draws it.
public sealed record TownDef(string Land, SceneInfo Scene);
