using System.Collections.Generic;
using System.Linq;

namespace Solreren.Protocol;

/// <summary>
/// What an npc tells the client about themselves when the character opens a talk window
/// with them: name, title, the subtitle under it, what they've said and the topics on offer.
/// </summary>
/// <param name="NpcId">Person id of the npc being spoken to.</param>
/// <param name="Name">Their name.</param>
/// <param name="Title">Their title or office.</param>
/// <param name="Topic">The subtitle under the name, may be empty.</param>
/// <param name="Lines">What they've said to this character, may be empty.</param>
/// <param name="Topics">The topics they can reach.</param>
/// <param name="Mood">The npc's mood.</param>
public sealed record TalkInfo( long NpcId, string Name, string Title, string Topic, TalkLine[] Lines, TopicChoice[] Topics, string Mood );

/// <summary>
/// The client asks for a building's deed list, named by building and person.
/// </summary>
public sealed record DeedsAsk( int BuildingId = -1, long PersonId = -1 ) : Msg;

/// <summary>
/// One thing the player picked in the deeds window. The client sends the deed plus,
/// where the deed offered a choice, the arg of the choice the player made.
/// </summary>
/// <param name="Id">Which deed, its Id as it came in the deeds list.</param>
/// <param name="BuildingId">The building that offered it.</param>
/// <param name="PersonId">Optionally, which person the deed is about.</param>
/// <param name="Arg">The arg of the choice the player made, if the deed asked for it.</param>
public sealed record DoDeed( string Id, int BuildingId = -1, long PersonId = -1, string Arg = null ) : Msg;

/// <summary>
/// The server sends the player's deeds to the client, inside a single pack.
/// </summary>
public sealed record DeedsMsg( DeedList List ) : Msg;

/// <summary>
/// A list of deeds with the title to go above them and the note to go under them.
/// </summary>
/// <param name="BuildingId">Which building these belong to.</param>
/// <param name="PersonId">Which person the player picked, or -1.</param>
/// <param name="Title">The title above the list.</param>
/// <param name="Note">The text under the list.</param>
/// <param name="Deeds">The deeds a building says it will do, may be empty.</param>
/// <param name="Said">What the people they're about have been saying, may be empty.</param>
public sealed record DeedList( int BuildingId, long PersonId, string Title, string Note, DeedInfo[] Deeds, string[] Said = null );

/// <summary>
/// One deed a building says it will do.
/// </summary>
/// <param name="Id">The deed's id, sent back to do it.</param>
/// <param name="Label">What to call the deed in the list.</param>
/// <param name="Text">The deed's own words.</param>
/// <param name="Why">Why the player can't do it, blank if it's on offer.</param>
/// <param name="Choices">The choices the deed asks the player to pick from, may be empty.</param>
/// <param name="Input">Asks the player for one line, in place of a choice.</param>
public sealed record DeedInfo( string Id, string Label, string Text, string Why, DeedChoice[] Choices = null, string Input = null );

/// <summary>
/// One choice offered by a deed.
/// </summary>
/// <param name="Arg">The arg sent back when this choice is picked.</param>
/// <param name="Label">What the list shows.</param>
/// <param name="Why">Why the choice can't be picked, where one is given.</param>
/// <param name="Text">The choice's own words, where given.</param>
public sealed record DeedChoice( string Arg, string Label, string Why = null, string Text = null );
