namespace Solreren.Protocol;

/// <summary>Client wants the locations you know; Deep=the full chart.</summary>
public sealed record WorldMapAsk(bool Deep = false) : Msg;

/// <summary>The known map: a cell grid, towns, the lost.</summary>
public sealed record WorldMapMsg(WorldMapInfo Map) : Msg;

/// <summary>One known map — the land's cells at a scale, the towns, the lost,
/// and where you stand, with how much is known of the whole and of the deep.</summary>
public sealed record WorldMapInfo(int W, int H, int Scale, bool Deep, string Cells,
    MapTown[] Towns, MapLost[] Lost, int HereX, int HereY, string HereName,
    int Known, int Of, int DeepKnown, int DeepOf, ChartLine[] Charts, string? Note = null);

/// <summary>
/// Heard defaults to false, so a town built without naming it counts as not heard.
/// </summary>
public sealed record MapTown(string Name, int X, int Y, int Size, bool Port, string Realm, bool Heard = false);
/// <summary>
/// Unlike MapTown, every field here is required; Plundered has no default and must always be given.
/// </summary>
public sealed record MapLost(string Name, string Kind, int X, int Y, bool Plundered, string Text);
