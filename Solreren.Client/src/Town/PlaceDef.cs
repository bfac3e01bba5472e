/*
 * Plain mutable record of one town place: names, a world position, its buildings, a district and a
 * count starting at one.
 */
using System.Numerics;
using Solreren.Protocol;

namespace Solreren.Client.Town;

public sealed class PlaceDef
{
    public string Key = "", Name = "", Kind = "";
    public float X, Z;
    public int Anchor;
    public Building Building;
    public bool Trades;
    public readonly HashSet<int> Buildings = [];   // every building of the place
    public string District = "";
    public int Count = 1;
}
