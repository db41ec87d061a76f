/*
 * Login credentials given by username or email, plus an optional client version string.
 */
using System;

[Serializable]
public class LoginDto
{
    public string UsernameOrEmail { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? ClientVersion { get; set; }
}
