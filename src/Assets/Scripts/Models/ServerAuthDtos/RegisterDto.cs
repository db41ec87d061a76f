/*
 * Registration payload with credentials, a RoleType, a Language and an optional client version.
 * Its string fields default to empty rather than null.
 */
using System;

[Serializable]
public class RegisterDto
{
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public RoleType Type { get; set; }
    public Language Language { get; set; }
    public string? ClientVersion { get; set; }
}
