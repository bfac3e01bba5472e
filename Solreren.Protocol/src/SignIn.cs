using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

/// client introduces itself                {version, client}
public sealed record Hello(int Version, string Client) : Msg;

/// create an account                       {user, password, invite?}
public sealed record Register(string User, string Password, string? Invite = null) : Msg;

/// sign in; "code" is the MFA code when the account has one {user, password, code?}
public sealed record Login(string User, string Password, string? Code = null) : Msg;

/// ask for your characters                 {}
public sealed record ListCharacters : Msg;

/// ask what a new character may be made of {}
public sealed record CreateOptionsAsk : Msg;

/// make one on that account                {firstName, familyName, race, sex, townId, answers?, classId?}
public sealed record CreateCharacter(string FirstName, string FamilyName, int Race, int Sex, int TownId, int[]? Answers = null, int ClassId = -1) : Msg;
