/*
 * Lowercase string constants, one per topic key, so code can share a single spelling of each.
 */
namespace Solreren.Protocol;

/// <summary>
/// The 7 conversation topic keys.
/// </summary>
public static class TalkTopics
{
    /// <summary>
    /// Const values are copied into callers at compile time, so changing one means rebuilding the
    /// code that uses it.
    /// </summary>
    public const string Hello = "hello";
    public const string Work = "work";
    public const string Self = "self";
    public const string Town = "town";
    public const string News = "news";
    public const string Story = "story";
    public const string Bye = "bye";
}
