/*
 * Data model for a user account: login data, an activity flag, language, role type, and an
 * optional password-reset token with its expiry.
 */
using System;

[Serializable]
public class User {

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// New accounts start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public Language Language { get; set; }

    public RoleType Type { get; set; }
    
    // Passwort-Wiederherstellung
    public string ResetPasswordToken { get; set; }
    public DateTime? ResetPasswordTokenExpiry { get; set; }
}
