using System;
using UnityEngine;

/// <summary>
/// The version check before registering compares this build only against Minimum.
/// </summary>
[Serializable]
public class ServerVersionDto
{
    // Die aktuelle Version des Servers.
    public string Current { get; set; }

    // Die Mindestversion, die der Server von Clients verlangt.
    public string Minimum { get; set; }
}
