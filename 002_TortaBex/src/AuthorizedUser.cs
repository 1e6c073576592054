namespace TortaBex;

/// <summary>Identity of the authorized (licensed) user.</summary>
public sealed record AuthorizedUser(string? UserKey, string? FirstName, string? LastName, string? Email);
