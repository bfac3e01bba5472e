/*
 * Message records deriving from Msg, each wrapping one payload; PartyMsg instead carries member
 * entries, a leader value and an optional inviter.
 */
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

public sealed record TalkMsg(TalkInfo Talk) : Msg;

public sealed record BoardMsg(BoardInfo Board) : Msg;

public sealed record AwayMsg(AwayInfo Away) : Msg;

public sealed record DelveMsg(DelveInfo Delve) : Msg;

public sealed record PartyMsg(
    PartyMember[] Members,
    long Leader,
    string InviteFrom = null
) : Msg;
