/*
 * Converts messages to and from single JSON text frames, with one shared options object for both
 * directions. Write serializes through the Msg base type, so the runtime record's "t" tag is
 * emitted; Read parses a frame back into the record that tag names, or returns null. The tag table
 * on Msg covers both directions in a single namespace. Web defaults give camelCase names and
 * case-insensitive reading. Setting NumberHandling replaces the Web default, so quoted numbers are
 * not accepted while NaN and Infinity are. Null optionals are left out, so Register with no invite
 * is written without an "invite" key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

/// <summary>
/// Frames are JSON text, one message per frame, over a WebSocket at <see cref="Path"/>.
///
/// Messages are records discriminated by "t" (<see cref="Msg"/> is the base, every type
/// lists itself), camelCase on the wire and PascalCase in C#.
/// </summary>
public static class Wire
{
    /// <summary>
    /// Protocol revision as a plain integer; the Hello record carries an int of the same name for
    /// the client to send.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// WebSocket path that client and server must both use; a mismatch means no frames are
    /// exchanged at all.
    /// </summary>
    public const string Path = "/game/ws";

    /// <summary>
    /// Speed ceiling shared by both ends through this class; its unit is not fixed in this file.
    /// </summary>
    public const float MaxSpeed = 7f;

    /// How many times a second presence is sent.
    public const int PresenceHz = 10;

    /// The one form every message takes, with <see cref="Msg"/>'s "t" discriminator inside.
    /// Compact and unindented so a parser needs nothing to recover structure.
    public static string Write(Msg m) => JsonSerializer.Serialize(m, Json);

    /// JSON that cannot be read as a message — an unknown verb, wrong shapes, anything —
    /// comes back as null.
    public static Msg? Read(string text)
    {
        // Only JsonException and NotSupportedException are turned into null, so callers check a
        // single failure value. The literal text "null" also yields null without any exception. A
        // null string is not caught, because Deserialize throws ArgumentNullException for it. A
        // frame that parses but lacks required fields still comes back with default values, such
        // as "{"t":"hello"}" giving Hello(0, null).
        try { return JsonSerializer.Deserialize<Msg>(text, Json); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// One options object for reading and writing the wire.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        // Message properties may arrive in any order; the "t" tag need not be first.
        AllowOutOfOrderMetadataProperties = true,
    };
}

// Tags are matched exactly and must be unique across both directions. For example, "chars?" maps
// to ListCharacters while "chars" maps to Characters. A new message record needs an entry here, or
// Read cannot produce it. FallBackToBaseType lets a Msg subtype that is missing from this list be
// written with the base contract instead of throwing.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType)]
//
// ── client → server ──────────────────────────────────────────────────────────
//
[JsonDerivedType(typeof(Hello), "hello")]
[JsonDerivedType(typeof(Register), "register")]
[JsonDerivedType(typeof(Login), "login")]
[JsonDerivedType(typeof(ListCharacters), "chars?")]
[JsonDerivedType(typeof(CreateOptionsAsk), "create?")]
[JsonDerivedType(typeof(CreateCharacter), "create")]
[JsonDerivedType(typeof(Play), "play")]
[JsonDerivedType(typeof(Move), "move")]
[JsonDerivedType(typeof(Say), "say")]
[JsonDerivedType(typeof(SheetAsk), "sheet?")]
[JsonDerivedType(typeof(YearsAsk), "years?")]
[JsonDerivedType(typeof(TownAsk), "town?")]
[JsonDerivedType(typeof(TradeAsk), "trade?")]
[JsonDerivedType(typeof(Trade), "trade")]
[JsonDerivedType(typeof(Go), "go")]
[JsonDerivedType(typeof(TalkAsk), "talk")]
[JsonDerivedType(typeof(Quit), "quit")]
[JsonDerivedType(typeof(SpendPoints), "spend")]
[JsonDerivedType(typeof(EquipItem), "equip")]
[JsonDerivedType(typeof(UnequipSlot), "unequip")]
[JsonDerivedType(typeof(GearBuy), "gearBuy")]
[JsonDerivedType(typeof(GearSell), "gearSell")]
[JsonDerivedType(typeof(ClassOfferAsk), "classes?")]
[JsonDerivedType(typeof(CastMagic), "cast")]
[JsonDerivedType(typeof(LibrarySwap), "librarySwap")]
[JsonDerivedType(typeof(LibraryMove), "libraryMove")]
[JsonDerivedType(typeof(RestAsk), "rest")]
[JsonDerivedType(typeof(HealAsk), "heal?")]
[JsonDerivedType(typeof(HealBuy), "heal")]
[JsonDerivedType(typeof(HealCallAsk), "callHealer")]
[JsonDerivedType(typeof(LearnAsk), "learn?")]
[JsonDerivedType(typeof(LearnBuy), "learn")]
[JsonDerivedType(typeof(UseItem), "use")]
[JsonDerivedType(typeof(ChoicesAsk), "choices?")]
[JsonDerivedType(typeof(MakeChoice), "choose")]
[JsonDerivedType(typeof(TravelAsk), "travel?")]
[JsonDerivedType(typeof(RouteAsk), "route?")]
[JsonDerivedType(typeof(SetOutTo), "setOut")]
[JsonDerivedType(typeof(BoardAsk), "board?")]
[JsonDerivedType(typeof(TakeQuest), "takeQuest")]
[JsonDerivedType(typeof(FarAsk), "far?")]
[JsonDerivedType(typeof(TerrorsAsk), "terrors?")]
[JsonDerivedType(typeof(TerrorHunt), "terrorHunt")]
[JsonDerivedType(typeof(TakeFar), "takeFar")]
[JsonDerivedType(typeof(RosterAsk), "roster?")]
[JsonDerivedType(typeof(HireAsk), "hire")]
[JsonDerivedType(typeof(Dismiss), "dismiss")]
[JsonDerivedType(typeof(DelveTake), "delveTake")]
[JsonDerivedType(typeof(DelveEnter), "delveEnter")]
[JsonDerivedType(typeof(DelveAsk), "delve?")]
[JsonDerivedType(typeof(DelveMove), "dmove")]
[JsonDerivedType(typeof(DelveDo), "dact")]
[JsonDerivedType(typeof(WorkTake), "workTake")]
[JsonDerivedType(typeof(SparAsk), "spar")]
[JsonDerivedType(typeof(PartyInvite), "partyInvite")]
[JsonDerivedType(typeof(PartyAnswer), "partyAnswer")]
[JsonDerivedType(typeof(PartyLeave), "partyLeave")]
[JsonDerivedType(typeof(TakeUp), "takeUp")]
[JsonDerivedType(typeof(ForgetCharacter), "forget")]
[JsonDerivedType(typeof(DeedsAsk), "deeds?")]
[JsonDerivedType(typeof(DoDeed), "deed")]
[JsonDerivedType(typeof(Ping), "ping")]
[JsonDerivedType(typeof(WorldMapAsk), "worldmap?")]
[JsonDerivedType(typeof(NotesRead), "notesRead")]
[JsonDerivedType(typeof(NotesAsk), "notes?")]
//
// ── server → client ──────────────────────────────────────────────────────────
//
[JsonDerivedType(typeof(Welcome), "welcome")]
[JsonDerivedType(typeof(DeedsMsg), "deeds")]
[JsonDerivedType(typeof(Error), "error")]
[JsonDerivedType(typeof(LoggedIn), "loggedIn")]
[JsonDerivedType(typeof(Characters), "chars")]
[JsonDerivedType(typeof(CreateOptions), "createOptions")]
[JsonDerivedType(typeof(EnterScene), "enter")]
[JsonDerivedType(typeof(Presence), "presence")]
[JsonDerivedType(typeof(Chat), "chat")]
[JsonDerivedType(typeof(Clock), "clock")]
[JsonDerivedType(typeof(SheetMsg), "sheet")]
[JsonDerivedType(typeof(YearsMsg), "years")]
[JsonDerivedType(typeof(TownMsg), "town")]
[JsonDerivedType(typeof(Pong), "pong")]
[JsonDerivedType(typeof(Place), "place")]
[JsonDerivedType(typeof(TradeMsg), "tradeOffer")]
[JsonDerivedType(typeof(TalkMsg), "said")]
[JsonDerivedType(typeof(BoardMsg), "board")]
[JsonDerivedType(typeof(FarMsg), "far")]
[JsonDerivedType(typeof(TerrorsMsg), "terrors")]
[JsonDerivedType(typeof(RosterMsg), "roster")]
[JsonDerivedType(typeof(ClassOfferMsg), "classes")]
[JsonDerivedType(typeof(ChoicesMsg), "choices")]
[JsonDerivedType(typeof(HealMsg), "healers")]
[JsonDerivedType(typeof(HealCallsMsg), "healCalls")]
[JsonDerivedType(typeof(LearnMsg), "teachers")]
[JsonDerivedType(typeof(Resting), "resting")]
[JsonDerivedType(typeof(TravelMsg), "destinations")]
[JsonDerivedType(typeof(RouteMsg), "route")]
[JsonDerivedType(typeof(AwayMsg), "away")]
[JsonDerivedType(typeof(DelveMsg), "delve")]
[JsonDerivedType(typeof(PartyMsg), "party")]
[JsonDerivedType(typeof(ClientReport), "report")]
[JsonDerivedType(typeof(ReportTaken), "reportTaken")]
[JsonDerivedType(typeof(ReleaseNotesMsg), "notes")]
[JsonDerivedType(typeof(WorldMapMsg), "worldmap")]
public record Msg;
