using System;
using Solreren.Protocol;
using Raylib_cs;

namespace Solreren.Client.Render;

/// <summary>
/// Generated body names (or exact people assets) for everything in the session
/// world — mercenaries, the player, monsters and bosses, by what they are.
/// </summary>
public static class Looks
{
    /// <summary>
    /// Opaque colour; alpha is always 255.
    /// </summary>
    static Color C(int r, int g, int b) => new(r, g, b, 255);

    /// <summary>
    /// Race is checked first, so a fighter with both Race and Kin is drawn as a person. Null means
    /// neither is set and there is no look.
    /// </summary>
    public static Look? Of(DelveFighter f)
    {
        if (f.Race is not null) return Person(f);
        if (f.Kin is not null) return Monster(f);
        return null;
    }

    // ===================== PEOPLE ==============================================

    static Look Person(DelveFighter f)
    {
        // Role picks the default rig, held items and style. An unknown role gets a Knight with a
        // one-hand sword and no off-hand.
        var (rig, main, off, style) = f.Role switch
        {
            "Warrior" or "Spellblade" or "Leader" or "Civic" =>
                ("Knight", "sword_1handed", "shield_badge", "1h"),
            "Guardian" => ("Knight", "sword_1handed", "shield_square", "1h"),
            "Skirmisher" or "Bard" => ("Rogue", "sword_1handed", "dagger", "dual"),
            "Shadow" or "Rogue" => ("Rogue_Hooded", "dagger", "dagger", "dual"),
            "Ranger" or "Tamer" => ("Rogue", "crossbow_2handed", null, "bow"),
            "Scholar" or "Enchant" or "Alchemy" or "Summoner" or "Mage" =>
                ("Mage", "staff", null, "spell"),
            "Divine" or "Healer" or "Nature" =>
                ("Mage", "wand", "spellbook_open", "spell"),
            "Monk" => ("Barbarian", null, null, "fist"),
            "Gather" or "Craft" or "Trade" or "Sea" =>
                ("Barbarian", "axe_1handed", null, "1h"),
            _ => ("Knight", "sword_1handed", null, "1h"),
        };

        // A caster always fights in the spell style, whatever the role gave.
        if (f.Caster && style != "spell") style = "spell";

        // Hands is "main" or "main|off". When present it replaces the role's items outright, so a
        // missing off part clears the role's off-hand.
        if (f.Hands is { } h)
        {
            var parts = h.Split('|');
            // Worn weapon: the kind's own model in a COMBAT stance — bows and
            // polearms brace against a body, a sword is drawn, not spread.
            var (w, ws) = Weapon(parts[0]);
            // Main becomes null for an unknown weapon kind, and the role's style then stays unless
            // the fist rule below applies.
            main = w;
            // A caster keeps the spell stance even when the weapon has its own stance.
            if (ws is not null) style = f.Caster ? "spell" : ws;
            off = parts.Length > 1 ? Shield(parts[1]) : null;
            // A bow or polearm is two-handed: a shield carried beside one is not
            // on either hand.
            if (style is "2h" or "bow") off = null;
            // An unfamiliar blade would come out imaginary.
            if (w is null && !f.Caster) style = "fist";
        }

        // Race is non-null here because Of only calls Person when Race is set.
        var (sc, tint) = People(f.Race!);
        // Only the two-hand style idles with a weapon; every other style uses the plain Idle.
        return new(rig, main, off, sc, tint, style, style == "2h" ? "2H_Melee_Idle" : "Idle");
    }

    static readonly Color White = new(255, 255, 255, 255);

    /// <summary>The weapon a body wears, and the stance it is drawn in.</summary>
    static (string? Main, string? Style) Weapon(string kind) =>
        kind switch
        {
            "Dagger" => ("dagger", "1h"),
            "Shortsword" or "Longsword" or "Mace" => ("sword_1handed", "1h"),
            "Greatsword" or "Spear" => ("sword_2handed", "2h"),
            "Hand Axe" => ("axe_1handed", "1h"),
            "Warhammer" => ("axe_2handed", "2h"),
            "Quarterstaff" => ("staff", "2h"),
            "Wand" => ("wand", "1h"),
            "Shortbow" or "Crossbow" or "Longbow" => ("crossbow_2handed", "bow"),
            _ => (null, null),
        };

    static string? Shield(string kind) => kind switch
    {
        "Buckler" => "shield_round",
        "Kite Shield" => "shield_badge",
        "Tower Shield" => "shield_square",
        "Tome" => "spellbook_open",
        _ => null,
    };

    /// <summary>Build scale and tint per people — taller, broader, or wrong
    /// colour, for every people there is.</summary>
    static (float Scale, Color Tint) People(string? race) =>
        PeopleOf(race is not null && race.StartsWith("High ") ? race[5..] : race);

    /// <summary>
    /// Gets the race with any leading "High " removed by People, so "High Dark Elf" builds as "Dark
    /// Elf": (1.03, lilac tint). A null or unlisted race is (1, White).
    /// </summary>
    static (float Scale, Color Tint) PeopleOf(string? race) => race switch
    {
        "Mountain Dwarf" or "Hill Dwarf" => (0.82f, White),
        "Gnome" or "Halfling" or "Sprite" => (0.7f, White),
        "Kobold" => (0.68f, C(210, 160, 130)),
        "Goblin" => (0.72f, C(160, 210, 140)),
        "Hobgoblin" => (0.95f, C(220, 170, 130)),
        "Orc" => (1.08f, C(150, 190, 140)),
        "Half-Orc" => (1.04f, C(190, 210, 170)),
        "Troll" => (1.25f, C(150, 180, 160)),
        "Giantkin" or "Ogre" => (1.3f, C(220, 200, 170)),
        "Minotaur" or "Bearkin" => (1.18f, C(200, 170, 140)),
        "Lizardfolk" or "Naga" => (1f, C(160, 200, 160)),
        "Hellborn" => (1f, C(230, 160, 150)),
        "Celestine" => (1.02f, C(250, 245, 220)),
        "Revenant" => (1f, C(200, 200, 210)),
        "Tidewalker" or "Merfolk" => (1f, C(170, 210, 220)),
        "Dryad-kin" => (0.98f, C(190, 220, 170)),
        "Gold Elf" or "Wood Elf" or "Dark Elf" or "Sea Elf" =>
            (1.03f, race == "Dark Elf" ? C(190, 180, 210) : White),
        _ => (1f, White),
    };

    // ===================== MONSTERS AND BOSSES ==================================

    /// <summary>Whether an exact creature rig exists — generated monsters are a
    /// figure that never loaded, down to the class actor and untinted.</summary>
    static bool Has(string rig) => Figures.RigOf(rig) is not null;

    /// <summary>The rat line: it reads as a thing that skitters, every one of
    /// them the same scamper so the family is one family.</summary>
    static Look? Rat(string k, float big)
    {
        // A null hue leaves Shift unset, so every rat except the plague and dire ones keeps the
        // model's own colours, and its sat and light go unused.
        var (hue, sat, light) = k switch
        {
            "Plague Rat" => ((float?)78, 0.42f, 0.82f),
            "Dire Rat" => ((float?)-1f, 0.75f, 0.62f),
            _ => ((float?)null, 0.5f, 0.48f),
        };
        // Dire 0.68, Plague 0.5, any other 0.48, times big. A boss Dire Rat is 0.68 × 1.25 = 0.85.
        return new("creatures/Rat", null, null, (k == "Dire Rat" ? 0.68f : k == "Plague Rat" ? 0.5f : 0.48f) * big,
            White, "fist", "Idle")
        { Shift = hue is { } h ? (h, sat, light) : null, Motion = "scurry" };
    }

    /// <summary>The slime line: a body of material, the same shape for all of
    /// them and the colour doing the telling.</summary>
    static Look? Slime(string k, float big)
    {
        // As with rats, an unlisted slime gets a null hue and so no colour shift.
        var (hue, sat, light) = k switch
        {
            "Acid Slime" => ((float?)68, 1.15f, 1.1f),
            "Blue Slime" => ((float?)212, 1.0f, 1.0f),
            "Poison Slime" => ((float?)285, 0.9f, 0.95f),
            "Frost Slime" => ((float?)190, 0.45f, 1.3f),
            "Magma Slime" => ((float?)18, 1.2f, 1.15f),
            "Metal Slime" => ((float?)-1f, 0.08f, 1.1f),
            "Grey Ooze" => ((float?)-1f, 0.1f, 0.62f),
            "Slime Monarch" => ((float?)46, 1.1f, 1.2f),
            _ => ((float?)null, 1.0f, 1.0f),
        };
        // Null here means the cube gets no look from this method.
        if (k == "Gelatinous Cube") return null;    // a cube, not a body of slime
        // A boss Slime Monarch is 1.35 × 1.25 ≈ 1.69; an unlisted elite slime is 0.68 × 1.1 ≈
        // 0.75.
        var stature = k == "Slime Monarch" ? 1.35f : k is "Magma Slime" or "Metal Slime" ? 0.75f
                    : k == "Grey Ooze" ? 0.8f : 0.68f;
        return new("creatures/Slime", null, null, stature * big,
            White, "fist", "Idle")
        { Shift = hue is { } h ? (h, sat, light) : null };
    }

    /// <summary>Other monsters are figures, then people, then coloured Skelefigs.</summary>
    static Look? Monster(DelveFighter f)
    {
        var key = f.Kin ?? f.Name;
        // Boss outranks Elite. The factor multiplies every scale built below, rats and slimes
        // included.
        float big = f.Boss ? 1.25f : f.Elite ? 1.1f : 1f;
        // Rats match by key before family, so a rat key draws as a rat whatever its family.
        if (key == "Giant Rat" || key == "Plague Rat" || key == "Dire Rat") return Rat(key, big);
        // A coloured Skelefig reads as fear — defined well for a dead thing,
        // uneasy for a living one — so it is kept for the dead, and the living get
        // their own figures below.
        Look Skelefig(string rig, string? main, string? off, float sc, Color tint, string style) =>
            new(rig, main, off, sc * big, tint, style,
                rig.StartsWith("Skeleton") ? "Idle_Combat" : style == "2h" ? "2H_Melee_Idle" : "Idle");

        // An unlisted family gets null. So does a Fey, Construct or Aquatic with any key other
        // than its named one, since a failed when guard falls through to default.
        switch (f.Family)
        {
            case "Slime": return Slime(key, big);
            // Dead things: the bone figure, its bearing the only variable.
            case "Undead":
                return key switch
                {
                    "Zombie" => Skelefig("Skeleton_Minion", null, null, 1f, C(150, 200, 140), "fist"),
                    "Ghoul" => Skelefig("Skeleton_Rogue", "Skeleton_Blade", null, 0.95f, C(170, 180, 150), "1h"),
                    "Wraith" or "Banshee" => Skelefig("Skeleton_Mage", "Skeleton_Staff", null, 1f, C(170, 190, 230), "spell"),
                    "Death Knight" => Skelefig("Skeleton_Warrior", "Skeleton_Axe", "Skeleton_Shield_Large_A", 1.15f, C(150, 140, 170), "1h"),
                    "Vampire" => Skelefig("Rogue_Hooded", "sword_1handed", null, 1f, C(150, 80, 100), "1h"),
                    "Lich" => Skelefig("Skeleton_Mage", "Skeleton_Staff", null, 1.1f, C(200, 170, 240), "spell"),
                    "Mummy" => Skelefig("Skeleton_Minion", null, null, 1f, C(230, 210, 160), "fist"),
                    "Mummy Pharaoh" => Skelefig("Skeleton_Warrior", "Skeleton_Staff", null, 1.15f, C(240, 210, 130), "2h"),
                    "Bone Dragon" => null,     // no bone dragon figure
                    _ => f.Caster ? Skelefig("Skeleton_Mage", "Skeleton_Staff", null, 1f, White, "spell")
                       : f.Reach > 1 ? Skelefig("Skeleton_Rogue", "Skeleton_Crossbow", null, 1f, White, "bow")
                       : f.Boss || f.Elite ? Skelefig("Skeleton_Warrior", "Skeleton_Blade", "Skeleton_Shield_Small_A", 1f, White, "1h")
                       : Skelefig("Skeleton_Minion", "Skeleton_Blade", null, 1f, White, "1h"),
                };
            // The living, weak and strong alike, are people — the same ladder as
            // the player and the mercenaries.
            case "Humanoid":
                // Each Has test uses the dedicated rig when it loaded, else a tinted people rig.
                // The guarded "Bandit" arms must stay above the unguarded ones, because arms are
                // tried in order.
                return key switch
                {
                    "Feral Goblin" => Has("Goblin") ? Skelefig("Goblin", "dagger", null, 0.72f, White, "1h") : Skelefig("Rogue", "dagger", null, 0.72f, C(160, 210, 140), "1h"),
                    "Goblin Shaman" => Has("GoblinShaman") ? Skelefig("GoblinShaman", "staff", null, 0.72f, White, "spell") : Has("Goblin") ? Skelefig("Goblin", "staff", null, 0.72f, C(215, 225, 255), "spell") : Skelefig("Mage", "staff", null, 0.72f, C(160, 210, 140), "spell"),
                    "Goblin Warchief" => Has("Goblin") ? Skelefig("Goblin", "axe_2handed", null, 0.85f, C(235, 215, 200), "2h") : Skelefig("Barbarian", "axe_2handed", null, 0.85f, C(150, 200, 130), "2h"),
                    "Kobold Skulker" => Skelefig("Rogue_Hooded", "dagger", null, 0.66f, C(210, 150, 120), "1h"),
                    "Bandit" when Has("Bandit") => f.Reach <= 1 ? Skelefig("Bandit", "sword_1handed", "dagger", 1f, White, "dual")
                        : Skelefig("Bandit", null, Figures.Prop("longbow") is not null ? "longbow" : null, 1f, White, "bow") with { Set = "Bow_" },
                    "Bandit" => f.Reach > 1 ? Skelefig("Rogue_Hooded", "crossbow_2handed", null, 1f, White, "bow")
                        : Skelefig("Rogue_Hooded", "sword_1handed", "dagger", 1f, White, "dual"),
                    "Bandit Lord" when Has("Bandit") => Skelefig("Bandit", "axe_2handed", null, 1.08f, C(185, 170, 175), "2h"),
                    "Bandit Lord" => Skelefig("Barbarian", "axe_2handed", null, 1.05f, White, "2h"),
                    "Gnoll Raider" => Skelefig("Barbarian", "axe_1handed", "shield_round", 1.05f, C(220, 190, 140), "1h"),
                    "Orc Marauder" => Skelefig("Barbarian", "axe_2handed", null, 1.1f, C(150, 190, 140), "2h"),
                    "Minotaur Brute" => Skelefig("Barbarian", "axe_2handed", null, 1.4f, C(190, 150, 120), "2h"),
                    "Lizard Warband" => Skelefig("Rogue", "sword_1handed", "shield_round", 1f, C(150, 200, 160), "1h"),
                    "Dark Cultist" => Skelefig("Mage", "wand", "spellbook_open", 1f, C(170, 140, 180), "spell"),
                    "Necromancer Renegade" => Skelefig("Mage", "staff", null, 1.05f, C(150, 130, 160), "spell"),
                    "Troglodyte Raider" => Skelefig("Barbarian", "axe_1handed", null, 0.95f, C(170, 170, 150), "1h"),
                    "Grey Dwarf Raider" => Skelefig("Knight", "axe_1handed", "shield_round", 0.82f, C(180, 180, 190), "1h"),
                    _ => f.Caster ? Skelefig("Mage", "staff", null, 1f, White, "spell")
                       : Skelefig("Barbarian", "axe_1handed", null, 1f, White, "1h"),
                };
            // Giant scales reach 2 before big, so a boss Titan Remnant is 2 × 1.25 = 2.5.
            case "Giant":
                return key switch
                {
                    "Cave Troll" => Skelefig("Barbarian", null, null, 1.5f, C(150, 180, 160), "fist"),
                    "Hill Giant" => Skelefig("Barbarian", "axe_2handed", null, 1.7f, C(220, 200, 170), "2h"),
                    "Frost Giant" => Skelefig("Barbarian", "axe_2handed", null, 1.8f, C(180, 210, 240), "2h"),
                    "Fire Giant" => Skelefig("Knight", "sword_2handed", null, 1.8f, C(240, 160, 130), "2h"),
                    "Cyclops" => Skelefig("Barbarian", null, null, 1.7f, C(210, 190, 160), "fist"),
                    "Titan Remnant" => Skelefig("Knight", "sword_2handed", null, 2f, C(210, 210, 220), "2h"),
                    _ => Skelefig("Barbarian", "axe_2handed", null, 1.6f, White, "2h"),
                };
            // Any demon not listed gets null.
            case "Demon":
                return key switch
                {
                    "Imp" => Skelefig("Rogue", "dagger", null, 0.6f, C(240, 140, 120), "1h"),
                    "Succubus" => Skelefig("Rogue_Hooded", "dagger", "dagger", 1f, C(240, 170, 190), "dual"),
                    "Pit Fiend" => Skelefig("Barbarian", "axe_2handed", null, 1.6f, C(230, 120, 110), "2h"),
                    "Demon Duke" => Skelefig("Knight", "sword_2handed", null, 1.5f, C(190, 110, 120), "2h"),
                    _ => null,    // no horned demon figure
                };
            // Outplaced strays are companies of their own, and figures besides.
            case "Fey" when key == "Dark Fae Knight":
                return Skelefig("Knight", "sword_1handed", "shield_badge", 1f, C(190, 170, 230), "1h");
            case "Construct" when key == "Clockwork Knight":
                return Skelefig("Knight", "sword_1handed", "shield_square", 1.05f, C(200, 190, 160), "1h");
            case "Aquatic" when key == "Sahuagin Raider":
                return Skelefig("Rogue", "sword_1handed", null, 1f, C(140, 200, 200), "1h");
            default: return null;
        }
    }
}
