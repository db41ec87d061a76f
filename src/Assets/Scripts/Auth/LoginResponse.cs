using System;
using UnityEngine;

[Serializable]
public class LoginResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Token { get; set; }
    /// <summary>
    /// Both are nullable, so a rejected login can carry no user id and no role.
    /// </summary>
    public Guid? UserId { get; set; }

    public RoleType? Role { get; set; }
    
    // Maschinenlesbarer Ablehnungsgrund, z. B. "client_outdated".
    public string ErrorCode { get; set; }

    // Mindestversion, die der Server verlangt, wenn ErrorCode = "client_outdated".
    public string RequiredVersion { get; set; }
}
