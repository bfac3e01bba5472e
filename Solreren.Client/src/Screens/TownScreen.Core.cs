using System.Numerics;
using Solreren.Client.Render;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

// The town's core: what the screen holds, and the server's answers taken into it.
// No Raylib call here but in members the frame calls: tests build and feed it without the native library.
public sealed partial class TownScreen : IScreen
{
    const float StorySize = 17, Top = 44, RailW = 74;

    readonly App _app;
    readonly TownModel _town;
    readonly TownView _view;
    readonly TownPicture _picture = new();
    readonly SystemWindow _sys;
    readonly ChoiceCard _choices;
    readonly WorldMapWindow _world;
    readonly SystemNotice _notice = new();

    // You, where you stand, and who else is here.
    CharacterSheet _me;
    PlaceDef _here;
    float _x, _z, _facing;
    int _at = -1;
    Clock? _clock;
    readonly Dictionary<long, OtherP> _others = new();

    // The screen's state: the drawers, the pane, the log, the windows over it.
    readonly List<(string Text, Color Colour)> _log = new();
    float _logScroll, _listScroll, _paneScroll, _paneT, _placesT;
    Pane _pane, _shownPane;
    Rectangle _paneRect;
    string? _paneErr, _paneTip, _openDistrict, _shot;
    bool _places, _mapOpen, _menu, _typing, _reportOpen, _resting;
    int _frame, _mapOpenedFrame, _faultFrames, _restSecs;
    (int Spell, int Magery, string Name)? _moveCast;
    readonly TextField _say = new() { Max = 200 };
    readonly TextField _find = new() { Hint = "a town's name", Max = 40 };
    readonly TextField _deedWords = new() { Max = 200 };
    readonly TextField _reportText = new() { Hint = "what went wrong", Max = 500 };
    WorldMapInfo? _worldIn;

    // The services' answers, each the one its pane draws.
    TownInfo? _info;
    TradeInfo? _trade;
    TalkInfo? _talk;
    Npc? _talkNpc;
    readonly List<TalkLine> _talkLines = new();
    double _closeTalkAt;
    DeedList? _deeds, _hereDeeds;
    bool _deedsFromTalk;
    string? _openDeed, _deedWordsFor;
    (string Id, int Building, long Person)? _deedWordsSend;
    double _deedsAskedAt;
    HealInfo? _heal;
    LearnInfo? _learn;
    TravelInfo? _travel;
    RouteInfo? _route;
    string? _confirmWay;
    double _confirmWayUntil;
    long[]? _feeOffer;
    long _pendingFee;

    // The guild's board, and what is chosen in front of it.
    BoardInfo? _board;
    string? _boardErr;
    bool _boardFar, _boardTerrors, _farStay;
    FarInfo? _far;
    List<long>? _farPicks;
    string? _pendingFar;
    TerrorRoll? _terrors;
    RosterInfo? _roster;
    List<long>? _rosterPick;
    float _rosterScroll;
    int _confirmQuest = int.MinValue;   // no listing: a delve's id may be -1
    int? _focusQuest;
    double _confirmUntil, _reaskAt;

    // The script: its steps by the second, its clock started at the first frame.
    readonly List<(double, string)> _script = new();
    double? _started;
    /// <summary>
    /// The script's clock starts at its first read, not at construction.
    /// </summary>
    double _start => _started ??= Rl.GetTime();

    public TownScreen(App app, EnterScene es)
    {
        _app = app;
        _town = new TownModel(es.Scene);
        _view = new TownView(es.Scene);
        _me = es.You;
        _x = es.X; _z = es.Z;
        // Targets are made distinct by kind and id, so a player who is both here and calling for a
        // healer appears once.
        _sys = new SystemWindow(app)
        {
            // Whom a spell may fall on: the people and players here, and whoever calls for a healer in town.
            Targets = () => PeopleHere().Select(n => ("npc", n.Id, n.Name))
                .Concat(PlayersHere().Select(o => ("player", o.Id, o.Name)))
                .Concat((_app.Calls?.Calls ?? []).Where(c => c.Here).Select(c => ("player", c.Id, c.Name)))
                .DistinctBy(t => (t.Item1, t.Item2)).ToList(),
            // A spell that moves you: the map opens to pick the place.
            OnMove = (src, id, name) => { _moveCast = (src, id, name); _mapOpen = true; _mapOpenedFrame = _frame; },
        };
        _choices = new ChoiceCard(app);
        _world = new WorldMapWindow(app);
        Stand(es.X, es.Z, es.At);
        // The script argument is taken out of the arguments, so a later town screen does not run
        // it again.
        if (app.Args.Remove("script", out var script)) ParseScript(script);   // once, as the away screen reads its own
        Log($"You are in {es.Scene.Name}.", WorldColour);
    }

    public void OnMessage(Msg m)
    {
        switch (m)
        {
            case Presence p:
                // Presence is the whole list each time, so anyone missing from it is gone. You are
                // never among the others.
                _others.Clear();
                foreach (var o in p.Players)
                    if (o.Id != _me.Id) _others[o.Id] = new OtherP { Id = o.Id, Name = o.Name, X = o.X, Z = o.Z, Facing = o.Facing, At = o.At };
                break;
            case Clock c: _clock = c; break;
            case Chat { Kind: not "server" } c:
            {
                // A player's line reads "[Name]: words"; a "[TAG] words" line is the System's notice, not the log's.
                string line = c.Kind == "say" ? $"[{c.From}]: {c.Text}" : c.Text;
                if (!_notice.Take(line)) Log(line, c.Kind switch { "say" => SayColour, "world" => WorldColour, _ => SystemColour });
                break;
            }
            case SheetMsg s: _me = s.Sheet; break;
            case YearsMsg y: _sys.Years = y.Years; break;
            case Place p: Stand(p.X, p.Z, p.At); break;
            case WorldMapMsg w: _worldIn = w.Map; break;   // the window paints it into a texture: at the next frame
            case Error e: Refused(e.Text); break;
            case TownMsg t: _info = t.Town; break;
            case TradeMsg t: _trade = t.Offer; Show(Pane.Trade); break;
            case TalkMsg t: _talk = t.Talk; _talkLines.AddRange(t.Talk.Lines ?? []); Show(Pane.Talk); break;
            case DeedsMsg d:
                _paneErr = null;
                // A person's deeds (PersonId 0 or more) open the pane. Any other list is this
                // place's own, kept quietly with only its note logged.
                if (d.List.PersonId >= 0) { _deeds = d.List; Show(Pane.Deeds); }
                else { _hereDeeds = d.List; if (d.List.Note is { } note) Log(note, SystemColour); }
                break;
            case BoardMsg b:
                _board = b.Board; _boardErr = null; _focusQuest = b.Board.Focus;
                if (b.Board.Result is { } said) Log(said, SystemColour);
                Show(Pane.Board);
                break;
            case FarMsg f:
                // The first way that can be taken is preselected, or -1 when none can.
                _far = f.Far; _farWay = Array.FindIndex(f.Far.Ways, w => w.Can);
                if (f.Far.Result is { } said2) Log(said2, SystemColour);
                // A far step the script was waiting on runs only once the choice it needs has
                // arrived.
                if (_pendingFar != null) { RunFarScript(_pendingFar); _pendingFar = null; }
                break;
            case TerrorsMsg t: _terrors = t.Roll; break;
            case RosterMsg r:
            {
                // The same job's roster again keeps your picks; a new one starts from the guild's. Retainers always go.
                var ro = r.Roster;
                var picks = _roster?.QuestId == ro.QuestId && _rosterPick != null ? _rosterPick : ro.People.Where(p => p.Picked).Select(p => p.Id);
                // Retainers are added to any picks, so they can never be left out.
                _rosterPick = picks.Union(ro.People.Where(p => p.Retainer).Select(p => p.Id)).ToList();
                if (_roster?.QuestId != ro.QuestId) _rosterScroll = 0;
                _roster = ro;
                if (ro.Result is { } said3) Log(said3, SystemColour);
                break;
            }
            case ChoicesMsg c:
                if (c.Result is { } said4) Log(said4, SystemColour);   // the card closes at once after the last choice
                // The card is only brought forward when no other window is in front.
                _choices.Take(c, !_sys.Open && !_menu && !_mapOpen && !_world.Open);
                break;
            case HealMsg h:
                _heal = h.Healers; _paneErr = null;
                if (h.Healers.Result is { } said5) Log(said5, SystemColour);
                Show(Pane.Heal);
                break;
            case HealCallsMsg { Fees: { } fees }:
                // When the script named a fee, it is offered as soon as the fees arrive, instead
                // of showing the choice.
                if (_pendingFee > 0) { OfferFee(_pendingFee); _pendingFee = 0; }   // the script named its fee
                else _feeOffer = fees;
                break;
            case LearnMsg l:
                _learn = l.Teachers; _paneErr = null;
                if (l.Teachers.Result is { } said6) Log(said6, SystemColour);
                Show(Pane.Learn);
                break;
            case Resting r: _resting = r.On; _restSecs = r.SecondsToWhole; break;
            // App says it on the status line, which the town does not show: the report's number goes in the log.
            case ReportTaken r when r.Ref.StartsWith("player-", StringComparison.Ordinal): Log(r.Text, r.Kept ? SystemColour : Theme.Bad); break;
            case TravelMsg t: _travel = t.Travel; _paneErr = null; Show(Pane.Travel); break;
            case RouteMsg r: _route = r.Route; _paneErr = null; Show(Pane.Travel); break;
        }
    }

    // Opens a pane for an answer; one already open keeps its place in the list.
    void Show(Pane p)
    {
        if (_pane != p) { _pane = p; _paneScroll = 0; }
    }

    // The server said no: on the card or window in front, in the open pane, or else in the log.
    void Refused(string text)
    {
        // The card or window in front takes the refusal first, since the pane behind it would go
        // unseen.
        if (_choices.Open) _choices.Refused(text);
        else if (_sys.Open) _sys.Flash(text);
        else if (_pane == Pane.Board) _boardErr = text;
        else if (_pane is Pane.Place or Pane.Deeds or Pane.Travel or Pane.Heal or Pane.Learn) _paneErr = text;
        else Log(text, Theme.Bad);
    }

    // Where you stand now. A new place asks what can be done there; the counters of the last are behind you.
    void Stand(float x, float z, int at)
    {
        // Facing only changes on a real move. Atan2(dx, dz) measures from +z toward +x; for
        // example, a step along +x alone faces π/2.
        if (x != _x || z != _z) _facing = MathF.Atan2(x - _x, z - _z);
        _x = x; _z = z; _at = at;
        var was = _here;
        // A place index wins; without one (negative), the nearest place to the point is used.
        _here = at >= 0 ? _town.PlaceOf(at) : _town.Nearest(x, z);
        // Staying at the same place keeps the panes and the place's deeds.
        if (was == _here) return;
        _hereDeeds = null;
        // These panes belong to the last place's services and would act on the wrong building.
        if (_pane is Pane.Trade or Pane.Board or Pane.Heal or Pane.Learn or Pane.Travel) _pane = Pane.None;
        // A place with a negative anchor has no deeds to ask for. Person -1 asks for the place's
        // own list.
        if (_here.Anchor >= 0) _app.Send(new DeedsAsk(_here.Anchor, -1));
    }

    // You go by asking; the server's Place moves you.
    void GoTo(PlaceDef p) => _app.Send(new Go(p.Anchor));

    // What there is to ask this person: theirs as the server last said, else the usual list.
    TopicChoice[] Topics => _talk?.Topics is { Length: > 0 } t ? t : TalkTopicsList;

    void Ask(Npc npc, string topic)
    {
        // Talking to someone new starts a fresh conversation and scroll.
        if (_talkNpc?.Id != npc.Id) { _talkLines.Clear(); _talk = null; _paneScroll = 0; }
        _talkNpc = npc;
        // A topic missing from the list is echoed by its id.
        _talkLines.Add(new TalkLine(Topics.FirstOrDefault(t => t.Id == topic)?.Label ?? topic, "ask"));
        _closeTalkAt = topic == "bye" ? Rl.GetTime() + 2 : -1;   // the farewell is heard, then the talk closes
        _app.Send(new TalkAsk(npc.Id, topic));
    }

    void Log(string text, Color colour)
    {
        _log.Add((text, colour));
        // The log keeps the newest 500 lines, dropping the oldest first.
        if (_log.Count > 500) _log.RemoveAt(0);
    }

    void OpenGuide()
    {
        var (text, err) = Guide.Open();
        Log(text, err ? Theme.Bad : SystemColour);
    }

    // The line under a person's name: what they are, as anyone can see.
    static string Seen(Npc n) => string.Join(" · ", new[] { $"{n.Race} {n.Occupation}".Trim(),
        n.Level > 0 ? $"level {n.Level} {n.Class}" : null, n.Rank is { } r ? r + " rank" : null }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>Buttons of the given widths in a row that ends at <paramref name="right"/>. When they do not fit
    /// in <paramref name="maxWidth"/> they narrow together and share one font size that shrinks with them.</summary>
    static (Rectangle[] Cells, float Font) ButtonRow(float right, float y, float height, float maxWidth, params float[] widths)
    {
        const float gap = 6, font = 14;
        // k is never above 1: buttons shrink to fit and never grow, while the gaps stay 6. For
        // example, widths 124, 150, 104 with maxWidth 300 give k = (300 − 12) / 378 ≈ 0.76, and a
        // font of about 10.7.
        float k = MathF.Min(1, (maxWidth - gap * (widths.Length - 1)) / widths.Sum());
        var cells = new Rectangle[widths.Length];
        // Cells are laid right to left, so the last one always ends flush at right.
        for (int i = widths.Length - 1; i >= 0; i--)
        {
            right -= widths[i] * k;
            cells[i] = new Rectangle(right, y, widths[i] * k, height);
            right -= gap;
        }
        return (cells, font * k);
    }

    // Cut to the width with an ellipsis, as the System window cuts it.
    static string Fit(string text, float width, float size) => SystemWindow.Fit(text, width, size);
}
