/*
 * Immutable positional records for scene data: SceneInfo bundles a place's attributes with its
 * buildings, roads, people, facts and news, while TownChoice is a lighter summary and RaceLine
 * groups TraitShown entries.
 */
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

public sealed record TraitShown(string Name, string Text, bool High, bool Held = true);

public sealed record RaceLine(string Tier, bool High, string Name, int Span, TraitShown[] Traits, string Note);

public sealed record TownChoice(int Id, string Name, string Kind, string Realm, long Population, string Land, string Biome);

/// <summary>
/// Districts and Around default to null, not empty arrays, so a caller that omits them leaves null
/// and readers must check before iterating.
/// </summary>
public sealed record SceneInfo(int Id, string Name, string Kind, string Realm, long Population, string Biome, string Ground, string Season, float Size, bool Walls, string WaterSide, Building[] Buildings, Road[] Roads, Npc[] People, string[] Facts, NewsItem[] News, DistrictInfo[] Districts = null, string[] Around = null);
