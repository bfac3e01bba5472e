/*
 * One immutable positional record holding an id, name, level, class, health, wage and location.
 */
namespace Solreren.Protocol {
    public sealed record RetainerLine(long Id, string Name, int Level, string Class, int Health, long Wage, int NextPay, string Where);
}
