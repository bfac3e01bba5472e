using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

/// <summary>
/// One piece of worn gear, as shown in your kit and your paperdoll.
/// </summary>
/// <param name="Id">The item's number — what you name when you wear or use it.</param>
/// <param name="Name">The item's name, as the realm writes it.</param>
/// <param name="Slot">Where it is worn: <c>Head</c>, <c>Torso</c>, <c>Legs</c>, <c>Feet</c>, <c>Arms</c>, <c>Hands</c>, <c>Waist</c>, <c>Back</c>, <c>Wrist</c>, <c>Finger</c>, <c>Neck</c>, <c>Shield</c>, <c>Weapon</c>.</param>
/// <param name="SlotIndex">For wrist, ring, and weapon hand, which one: <c>1</c> or <c>2</c>; otherwise <c>0</c>.</param>
/// <param name="Kind">What it is: <c>weapon</c>, <c>foci</c> (an orb — caster off-hand), <c>shield</c>, or <c>armor</c>.</param>
/// <param name="Class">For armor, its weight class — <c>Light</c>, <c>Medium</c>, or <c>Heavy</c>. Empty for jewellery and weapons.</param>
/// <param name="Rarity">How strongly it is enchanted: <c>Common</c>, <c>Uncommon</c>, <c>Rare</c>, or <c>Exotic</c>.</param>
/// <param name="Tier">The gear's tier, 1-7.</param>
/// <param name="Level">The level you need to wear it.</param>
/// <param name="Bonus">The gear's intrinsic bonuses, one number per clause of <c>Summary</c>, in order.</param>
/// <param name="Armor">The flat armor it gives. <c>0</c> for jewellery and weapons.</param>
/// <param name="Damage">The weapon's damage rating — what it hits for, flat. <c>0</c> for anything that is not a weapon.</param>
/// <param name="Value">Its SSP value — rarity, tier, and any inherent bonus.</param>
/// <param name="Weight">How much it weighs, in stone.</param>
/// <param name="TwoHanded">True for a two-handed weapon.</param>
/// <param name="Summary">Its bonuses and flags in plain English, e.g. <c>"Max Hit Points +8"</c> — the same words <c>list</c> shows. <c>null</c> for jewellery and weapons, which show a number instead.</param>
/// <param name="Price">What it costs in a shop, before ethos and dealing. <c>0</c> when it is not for sale, or the shop does not deal in it.</param>
/// <param name="CanWear">Whether you may wear it: you carry it, and meet its requirements — level, alignment, class. When false, a <c>wear</c> of it is refused.</param>
/// <param name="Enchants">How it was enchanted, in plain English, one entry per enchantment — the same words <c>list</c> shows on a worn piece. <c>null</c> for jewellery and weapons.</param>
/// <param name="Condition">Its damaged state, <c>0</c>–<c>100</c>: <c>100</c> is as good as new, <c>0</c> is ruin.</param>
/// <param name="Charges">A wand or staff's charges remaining, and how many it was made with — the words <c>list</c> shows. <c>null</c> for anything that is not a wand or staff.</param>
/// <param name="Maker">The name of whoever made it, when it is known. <c>null</c> for most gear.</param>
/// <param name="Relic">True for a relic: the unique, named pieces, each singular in the world.</param>
/// <param name="Fight">How it fights, in one line — for a weapon <i>or</i> a caster's focus: what it hits for and each proc: chance, period, damage or effect ("18% / 4s: 12 damage"). <c>null</c> for anything that rolls no proc.</param>
public sealed record GearLine(
    int Id, string Name, string Slot, int SlotIndex, string Kind, string Class,
    string Rarity, int Tier, int Level, int[] Bonus, int Armor, int Damage, long Value,
    float Weight, bool TwoHanded, string? Summary,
    long Price = 0, bool CanWear = true, string[]? Enchants = null, int Condition = 100, string? Charges = null,
    string? Maker = null, bool Relic = false, string? Fight = null);

/// <summary>
/// One line of goods in your pack, as shown in <c>inventory</c>.
/// </summary>
/// <param name="Good">What the goods are: <c>seed corn</c>, <c>adamantine ingot</c>, <c>cattle</c>.</param>
/// <param name="Unit">What they are measured in: <c>bushel</c>, <c>blank</c>, <c>head</c>, <c>bar</c>.</param>
/// <param name="Count">How many of them, in that unit.</param>
/// <param name="Weight">Their weight in total, in stone.</param>
/// <param name="Use">What the good is for, in plain English — e.g. <c>"Makes Bronze Weapon."</c>. <c>null</c> when not given.</param>
/// <param name="What">The word you type with the <c>use</c> verb, when there is one: <c>HP Potion</c>, <c>Mana Potion (Cleric)</c>, <c>Potion of Healing</c>. <c>null</c> when there is none.</param>
public sealed record ItemLine(
    string Good, string Unit, int Count, float Weight,
    string? Use = null, string? What = null);

/// <summary>
/// One line of a shop's stock.
/// </summary>
/// <param name="Good">What the goods are, e.g. <c>wheat</c>, <c>adamantine ore</c>, <c>cattle</c>.</param>
/// <param name="Unit">What they are measured in, e.g. <c>bushel</c>, <c>blank</c>, <c>head</c>.</param>
/// <param name="Buy">The shopkeeper buys each for this much in SSPs.</param>
/// <param name="Sell">The shopkeeper sells each for this much in SSPs.</param>
/// <param name="Stock">How many the shop holds. <c>0</c> when the shop holds none to sell right now.</param>
/// <param name="Have">How many of this you carry. <c>0</c> when you carry none.</param>
/// <param name="Weight">How much a single one weighs, in stone.</param>
/// <param name="What">The name you buy, sell, or ask for it by, when the good has one: <c>Mana Potion (Cleric)</c>, <c>HP Potion</c>, <c>Potion of Healing</c>. <c>null</c> when the good has no name of its own.</param>
public sealed record TradeLine(
    string Good, string Unit, int Buy, int Sell, int Stock, int Have, float Weight,
    string? What = null);
