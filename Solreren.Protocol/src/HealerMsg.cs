/*
 * Heal calls travel as one message built from immutable records: a required array of call lines,
 * plus an optional single line and fee array that default to null.
 */
namespace Solreren.Protocol {
    public sealed record HealCallsMsg(HealCallLine[] Calls, HealCallLine? Mine = null, long[]? Fees = null) : Msg;

    public sealed record HealCallLine(long Id, string Name, int Health, string Wound, long Fee, string Town, bool Here, bool Party, int Minutes);
}
