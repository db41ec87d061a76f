/*
 * Payload carrying only the account email for a forgotten-password request.
 */
using System;

[Serializable]
public class ForgotPasswordDto
{
    public string Email { get; set; } = string.Empty;
}
