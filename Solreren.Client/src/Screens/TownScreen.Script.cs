/*
 * Replays a timed script of player actions against the town screen, along with the screen's
 * colours, talk topics and small nested types. RunScript compares the time since _start with the
 * head of _script, and removes and runs each action whose time has come. Each action either feeds
 * the shared input queues in In, changes screen state such as open panes and scroll offsets, or
 * sends a protocol message through _app.Send. Most list-based actions read lists the server has
 * already sent (_board, _travel, _route, _trade, _roster, _terrors), so a script has to open that
 * pane first and give the reply time to arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Channels;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;

namespace Solreren.Client.Screens;

/// <summary>
/// The town, as a place you stand in.
/// </summary>
public sealed partial class TownScreen : IScreen
{
    // ---- talk -------------------------------------------------------------

    private static readonly Color SayColour = Theme.Ink;
    /// <summary>
    /// Both are opaque RGBA; SayColour borrows the theme's ink, while these are fixed values.
    /// </summary>
    private static readonly Color SystemColour = new(222, 200, 130, 255);
    private static readonly Color WorldColour = new(150, 190, 230, 255);

    /// <summary>
    /// The same fixed, opaque form as the two colours above.
    /// </summary>
    private static readonly Color TalkColour = new(236, 214, 170, 255);
    private static readonly Color NarrateColour = new(176, 168, 152, 255);

    // What there is to ask someone about, and how the question reads.
    private static readonly TopicChoice[] TalkTopicsList =
    [
        new("hello", "Who are you?"),
        new("work", "What do you do here?"),
        new("self", "Tell me about yourself."),
        new("town", "What's this town like?"),
        new("news", "Heard any news?"),
        new("story", "Tell me your story."),
        new("bye", "Farewell."),
    ];

    // ---- layout -----------------------------------------------------------

    private static readonly Color Drawer = new(24, 22, 28, 255);

    // The runner's hand: each 'seconds:action' of the script fires once its time has come,
    // as if you stood here doing it. Actions:
    //   press:KEY | sysscroll:N | type:WORDS | shot:NAME | quit | report | fault:N | die
    //   map | world | places | people | go:NAME
    //   talk:N | topic:NAME | deed:KIND:WORDS | pdeed:KIND:WORDS | odeed:KIND:WORDS | deeds
    //   trade | buy:ITEM:N | scroll:N | panescroll:N | open:DEED
    //   board | invite:NAME | join | leaveparty | healers
    //   travel | route:N | depart:WAY | learn | rest | cast:N[:npc|:caller] | call:GOLD
    //   guide | study | drink[:ITEM] | work:N | spar | delve:N | take:N | far:N | farway:WAY
    //   boardtab:far|here|terrors | hunt:N | roster:N | hire:N
    //   sys:N | choices | choose:N | buygear:N | sellgear:N | equip:N | unequip:SLOT | spend:STAT:N
    private void RunScript()
    {
        // Matches key names case-insensitively, so "press:enter" and "press:ENTER" give the same
        // key; a name with no matching KeyboardKey makes Enum.Parse throw.
        static KeyboardKey Key(string k) => Enum.Parse<KeyboardKey>(k, true);
        // Script times are seconds measured from _start, not from the process clock itself.
        double now = Raylib.GetTime() - _start;
        // Only the head entry is checked, so actions run in list order and the loop stops at the
        // first one not yet due; several due actions all fire in one call.
        while (_script.Count > 0 && _script[0].Item1 <= now)
        {
            // The entry is removed before it runs, so an action that throws is not retried on the
            // next call.
            string a = _script[0].Item2; _script.RemoveAt(0);
            // Splitting at the first colon only keeps later colons in the argument: "deed:bow:to
            // the crowd" gives "deed" and "bow:to the crowd". An action that needs an argument but
            // has none throws when it indexes p[1].
            string[] p = a.Split(':', 2);
            switch (p[0])
            {
                // These keys and characters are picked up from In later, alongside real input,
                // rather than handled here.
                case "press": In.ScriptPressed.Add(Key(p[1])); break;
                case "sysscroll": _sys.ScriptScroll(float.Parse(p[1])); break;
                case "type": foreach (char c in p[1]) In.ScriptChars.Enqueue(c); break;
                case "shot": _shot = p[1]; break;
                case "quit": _app.Quit = true; break;
                case "report": Diag.PlayerReport(p.Length > 1 ? p[1] : "", _app.Send); break;
                case "fault": _faultFrames = int.Parse(p[1]); break;
                // The exception is thrown on a new thread that nothing here catches, and in .NET
                // an unhandled thread exception ends the process.
                case "die": new Thread(() => throw new InvalidOperationException("A test crash from the script (die).")).Start(); break;
                case "map": _mapOpen = !_mapOpen; break;
                case "world": OpenWorld(); break;
                case "places": TogglePlaces(); break;
                case "people": Toggle(Pane.Place); break;
                case "go":
                    // The search runs in this order: a place whose name contains the word, then
                    // one whose kind matches, then one in a district of that name, and finally the
                    // main place of a district whose name contains the word. The first match wins.
                    PlaceDef g = _town.Places.FirstOrDefault(pl => pl.Name.Contains(p[1], StringComparison.OrdinalIgnoreCase))
                        ?? _town.Places.FirstOrDefault(pl => pl.Kind.Equals(p[1], StringComparison.OrdinalIgnoreCase))
                        ?? _town.Places.FirstOrDefault(pl => pl.District.Equals(p[1], StringComparison.OrdinalIgnoreCase))
                        ?? _town.Districts.Where(d => d.Name.Contains(p[1], StringComparison.OrdinalIgnoreCase))
                            .Select(d => _town.MainPlace(d.Kind)).FirstOrDefault();
                    // A word that matches nothing moves nobody and only writes a line to the log.
                    if (g != null) GoTo(g); else Log($"(script: no place like '{p[1]}')", Theme.Bad);
                    break;
                case "talk":
                {
                    List<Npc> here = PeopleHere();
                    // The script counts from 1, so "talk:1" opens with "hello" to the first person
                    // PeopleHere returns.
                    int i = int.Parse(p[1]) - 1;
                    if (i >= 0 && i < here.Count) Ask(here[i], "hello");
                    else Log("(script: nobody to talk to)", Theme.Bad);
                    break;
                }
                // This does nothing when no conversation is open, and writes no log line.
                case "topic": if (_talkNpc != null) Ask(_talkNpc, p[1]); break;
                case "deed":
                {
                    // The words are optional: "deed:bow" sends null words, while "deed:bow:to all"
                    // sends "to all".
                    string[] dd = p[1].Split(':', 2);
                    // This form carries the current place's anchor with -1 in the next slot, where
                    // pdeed and odeed put -1 and the person's id instead.
                    _app.Send(new DoDeed(dd[0], _here.Anchor, -1, dd.Length > 1 ? dd[1] : null));
                    break;
                }
                case "pdeed":
                {
                    string[] dd = p[1].Split(':', 2);
                    // This needs an open conversation and is silently skipped without one.
                    if (_talkNpc != null) _app.Send(new DoDeed(dd[0], -1, _talkNpc.Id, dd.Length > 1 ? dd[1] : null));
                    break;
                }
                case "odeed": // a deed toward the first other player here
                {
                    string[] dd = p[1].Split(':', 2);
                    OtherP o = PlayersHere().FirstOrDefault();
                    if (o != null) _app.Send(new DoDeed(dd[0], -1, o.Id, dd.Length > 1 ? dd[1] : null));
                    else Log("(script: no player here)", Theme.Bad);
                    break;
                }
                case "deeds": // the deeds toward someone: the one you talk to, or the first player here
                    // The open conversation comes before any player; the second argument tells
                    // OpenDeeds whether the id is a townsperson's.
                    if (_talkNpc != null) OpenDeeds(_talkNpc.Id, true);
                    else
                    {
                        OtherP o = PlayersHere().FirstOrDefault();
                        if (o != null) OpenDeeds(o.Id, false);
                    }
                    break;
                case "trade": OpenTrade(); break;
                case "buy":
                {
                    // Every colon splits here, so "buy:bread:3" asks for 3 of "bread" and an item
                    // name cannot contain a colon.
                    string[] bp = p[1].Split(':');
                    // At a place that does not trade, nothing is sent.
                    if (_here.Trades) _app.Send(new Trade(_here.Anchor, bp[0], int.Parse(bp[1])));
                    break;
                }
                // The argument is scaled by 20, so "scroll:3" sets the log offset to 60.
                case "scroll": _logScroll = float.Parse(p[1]) * 20f; break;
                case "panescroll": _paneScroll = float.Parse(p[1]); break;
                case "open": _openDeed = p[1]; break;
                case "board": OpenBoard(); break;             // the work board, standing at it
                case "invite": _app.Send(new PartyInvite(p[1])); break;
                case "join": _app.Send(new PartyAnswer(true)); break;
                case "leaveparty": _app.Send(new PartyLeave()); break;
                case "healers": OpenHealers(); break;
                case "travel": OpenTravel(); break;           // the caravan office, standing there
                case "route": // 'plan my route' for a place in the list: n is 1-based
                {
                    int n = int.Parse(p[1]) - 1;
                    // This only works once OpenTravel's list has arrived in _travel.
                    if (_travel != null && n >= 0 && n < _travel.Places.Length)
                        _app.Send(new RouteAsk(_travel.BuildingId, _travel.Places[n].Id));
                    break;
                }
                case "depart": // the way being paid: its mode as the server named it
                {
                    // Only a way the reply marks as possible can be chosen, and the mode must
                    // match exactly, case included.
                    WayLine w = _route?.Ways.FirstOrDefault(x => x.Mode == p[1] && x.Can);
                    if (_route != null && w != null)
                        _app.Send(new SetOutTo(_route.BuildingId, _route.To, w.Mode, w.Convoy));
                    else Log("(script: no such way)", Theme.Bad);
                    break;
                }
                case "learn": OpenTeachers(); break;
                case "rest": ToggleRest(); break;
                case "cast":
                {
                    string[] cp = p[1].Split(':');
                    // With "cast:2", si is 1, the second spell in the kit.
                    int si = int.Parse(cp[0]) - 1;          // 1-based in the script, like sys:5
                    SpellLine[] kit = _me.System?.Spells;
                    if (kit == null || si < 0 || si >= kit.Length) { Log("(script: no such spell)", Theme.Bad); break; }
                    // If there is nobody here, this falls through to the self cast below instead
                    // of failing.
                    if (cp.Length > 1 && cp[1] == "npc")    // aimed at the first person here
                    { Npc npc = PeopleHere().FirstOrDefault(); if (npc != null) { _app.Send(new CastMagic(0, kit[si].Id, "npc", npc.Id, -1)); break; } }
                    // In the same way, when no call was made from here, the spell goes to
                    // yourself.
                    if (cp.Length > 1 && cp[1] == "caller") // aimed at a call made from here
                    { HealCallLine c = _app.Calls?.Calls.FirstOrDefault(c => c.Here); if (c != null) { _app.Send(new CastMagic(0, kit[si].Id, "player", c.Id, -1)); break; } }
                    _app.Send(new CastMagic(0, kit[si].Id, "self", -1, -1));
                    break;
                }
                case "call": // 0 cancels; anything else sets the fixed fee
                {
                    int fee = int.Parse(p[1]);
                    // A fee of 0 cancels the call outright.
                    if (fee == 0) { _app.Send(new HealCallAsk(false, 0)); break; }
                    // Any other fee sends -1 now and keeps the number in _pendingFee; "call:25"
                    // sends -1 and stores 25.
                    _app.Send(new HealCallAsk(false, -1)); _pendingFee = fee;
                    break;
                }
                case "guide": OpenGuide(); break;
                case "study":                                  // buy the first reachable spell this room sells
                {
                    // Spells you cannot buy yet are passed over, and with no learn list open
                    // nothing is sent.
                    LearnOption opt = _learn?.Spells.FirstOrDefault(o => o.Can);
                    if (opt != null) _app.Send(new LearnBuy(_learn.BuildingId, opt.SpellId));
                    break;
                }
                case "drink":                                  // a potion or a remedy from the backpack
                    // With no argument, the item name defaults to the general potions-and-remedies
                    // entry.
                    _app.Send(new UseItem(p.Length > 1 ? p[1] : "Potions and remedies")); break;
                case "work":                                   // 1-based in the script, like the rest
                {
                    int wi = int.Parse(p[1]) - 1;
                    // The number counts only jobs you can take, so "work:2" is the second such
                    // job, not the second line on the board.
                    List<WorkLine> wl = _board?.Work?.Where(j => j.Can).ToList();
                    if (_board != null && wl != null && wi >= 0 && wi < wl.Count)
                        _app.Send(new WorkTake(_board.BuildingId, wl[wi].Id));
                    break;
                }
                case "spar": if (_board != null) _app.Send(new SparAsk(_board.BuildingId)); break;
                case "delve":
                {
                    int qi = int.Parse(p[1]) - 1;
                    // Delves count only quests you can take that are also playable; "take" and
                    // "far" below each filter the list in their own way.
                    List<QuestOffer> near = _board?.Quests.Where(q => q.CanTake && q.Playable).ToList();
                    if (_board != null && near != null && qi >= 0 && qi < near.Count)
                        _app.Send(new DelveTake(_board.BuildingId, near[qi].Id, null));
                    break;
                }
                case "take":                                   // 1-based, among the near board's work
                {
                    int qi = int.Parse(p[1]) - 1;
                    List<QuestOffer> near = _board?.Quests.Where(q => q.CanTake && !q.Far).ToList();
                    if (_board != null && near != null && qi >= 0 && qi < near.Count)
                        _app.Send(new TakeQuest(_board.BuildingId, near[qi].Id, null));
                    else Log("(script: nothing to take)", Theme.Bad);
                    break;
                }
                case "far":
                {
                    int qi = int.Parse(p[1]) - 1;
                    List<QuestOffer> far = _board?.Quests.Where(q => q.CanTake && q.Far).ToList();
                    if (_board != null && far != null && qi >= 0 && qi < far.Count)
                    { _boardFar = true; _app.Send(new FarAsk(_board.BuildingId, far[qi].Id)); }
                    else Log("(script: no far work)", Theme.Bad);
                    break;
                }
                case "farway":
                    // If the far reply has not arrived yet, the way is kept in _pendingFar instead
                    // of being dropped.
                    if (_far != null) RunFarScript(p[1]); else _pendingFar = p[1];
                    break;
                case "boardtab": // 'far' or 'here'; 'terrors' asks for the terrors' list
                    // Any word other than "far" or "terrors" clears both flags, which shows the
                    // here tab.
                    _boardFar = p[1] == "far"; _boardTerrors = p[1] == "terrors";
                    // The terrors list is requested only while a board is open, and "hunt" then
                    // reads it from _terrors.
                    if (_boardTerrors && _board != null) _app.Send(new TerrorsAsk(_board.BuildingId));
                    break;
                case "hunt":
                {
                    int ti = int.Parse(p[1]) - 1;
                    List<TerrorLine> live = _terrors?.Terrors.Where(t => t.CanHunt).ToList();
                    if (_board != null && live != null && ti >= 0 && ti < live.Count)
                        _app.Send(new TerrorHunt(_board.BuildingId, live[ti].Id));
                    else Log("(script: no terror to hunt)", Theme.Bad);
                    break;
                }
                case "roster":                                 // who'd go with you on it: 1-based
                {
                    int qi = int.Parse(p[1]) - 1;
                    // The filter follows the current tab through _boardFar, so the same number can
                    // name different work on the far and here tabs.
                    List<QuestOffer> onBoard = _board?.Quests.Where(q => q.CanTake && q.Far == _boardFar).ToList();
                    if (_board != null && onBoard != null && qi >= 0 && qi < onBoard.Count)
                        _app.Send(new RosterAsk(_board.BuildingId, onBoard[qi].Id));
                    else Log("(script: no such work)", Theme.Bad);
                    break;
                }
                case "hire":                                   // 1-based, over the roster's takeable bench
                {
                    int hi = int.Parse(p[1]) - 1;
                    // The bench leaves out anyone with a reason set in Why and anyone already a
                    // retainer, so numbers count only people who can be hired.
                    List<CompanionLine> bench = _roster?.People.Where(x => x.Why == null && !x.Retainer).ToList();
                    if (_roster != null && bench != null && hi >= 0 && hi < bench.Count)
                        _app.Send(new HireAsk(_roster.BuildingId, _roster.QuestId, bench[hi].Id));
                    else Log("(script: nobody to hire)", Theme.Bad);
                    break;
                }
                case "sys": _sys.Toggle(int.Parse(p[1])); break;
                case "choices": _choices.Ask(); break;
                // Script choices count from 1 and Pick takes 0-based positions, so "choose:1"
                // picks the first.
                case "choose": _choices.Pick(int.Parse(p[1]) - 1); break;
                case "buygear":
                {
                    // With no trade pane open, _trade is null and this only logs.
                    int i = int.Parse(p[1]) - 1;                   // 1-based, like the rest of the list
                    GearLine[] shelf = _trade?.Gear;
                    if (shelf != null && i >= 0 && i < shelf.Length)
                        _app.Send(new GearBuy(_trade.BuildingId, shelf[i].Id));
                    else Log("(script: nothing on that shelf)", Theme.Bad);
                    break;
                }
                case "sellgear":
                {
                    int i = int.Parse(p[1]) - 1;
                    GearLine[] offered = _trade?.YourGear;
                    if (offered != null && i >= 0 && i < offered.Length)
                        _app.Send(new GearSell(_trade.BuildingId, offered[i].Id));
                    // Unlike buygear, a bad number here is silently ignored.
                    break;
                }
                case "equip":
                {
                    int i = int.Parse(p[1]) - 1;
                    GearLine[] bagItems = _me.System?.Bag;
                    if (bagItems != null && i >= 0 && i < bagItems.Length)
                        _app.Send(new EquipItem(bagItems[i].Id));
                    break;
                }
                // The slot number goes to the server as written, without the 1-based shift the
                // list actions use.
                case "unequip": _app.Send(new UnequipSlot(int.Parse(p[1]))); break;
                case "spend":
                {
                    string[] sp = p[1].Split(':');
                    // Both numbers are passed unchanged: "spend:2:3" sends 2 and 3, and a missing
                    // second number throws.
                    _app.Send(new SpendPoints(int.Parse(sp[0]), int.Parse(sp[1])));
                    break;
                }
            }
        }
    }

    // Another player as seen here: where they stand and which way they face.
    private sealed class OtherP
    {
        public long Id;
        public float X;
        public float Z;
        public float Facing;
        /// <summary>
        /// The name starts empty and At starts at -1 until they are filled in.
        /// </summary>
        public string Name = "";
        public int At = -1;
    }

    // The screen's regions, measured each frame.
    private struct Frames
    {
        public Rectangle Rail;
        public Rectangle Picture;
        public Rectangle Log;
        public Rectangle Actions;
        public Rectangle Places;
        public Rectangle Pane;
    }

    private enum Icon
    {
        /// <summary>
        /// Each value names one icon in the screen's set; how each is drawn is handled elsewhere.
        /// </summary>
        Places,
        Map,
        World,
        Me,
        Town,
        Keys,
        Menu,
    }

    private enum Pane
    {
        /// <summary>
        /// None is the state with no pane chosen, and Place is the pane the "people" action
        /// toggles.
        /// </summary>
        None,
        Place,
        Talk,
        Trade,
        Town,
        Help,
        Board,
        Heal,
        Learn,
        Travel,
        Deeds,
    }
}
