/*
 * Password reset payload with a code and the new password entered twice.
 */
using System;

[Serializable]
public class ResetPasswordDto
{
    public string Code { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}
