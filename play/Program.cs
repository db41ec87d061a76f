using System;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Play
{
    public static class Program
    {
        /// <summary>Die Produktversion aus den Player Settings.</summary>
        public const string ProductVersion = "1.0.0";

        /// <summary>Die Build-Einstellungen: die Szenen in der Reihenfolge, in der ein Spieler sie trifft.</summary>
        public static void RegisterScenes()
        {
            SceneManager.Register("LoginScreen", LoginScreen.Build);
            SceneManager.Register("GuideSelect", GuideSelect.Build);
            SceneManager.Register("Tool", Tool.Build);
            Application.version = ProductVersion;
            Application.productName = "RENRIREN";
        }

        public static void Main(string[] args)
        {
            RegisterScenes();
            Player.Start("LoginScreen", typeof(AuthManager).Assembly);
            CommandLine.Run(Console.In, Console.Out);
        }
    }
}
