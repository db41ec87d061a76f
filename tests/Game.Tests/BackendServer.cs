/*
 * Starts the backend in-process on a loopback port chosen by the system and aims BaseApiClient at
 * it with an empty token. Dispose clears the token again and stops the app.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Game.Tests
{
    /// <summary>Der Backend-Stand-in im Prozess, auf einem freien Loopback-Port; BaseApiClient zeigt darauf.</summary>
    internal sealed class BackendServer : IDisposable
    {
        private readonly WebApplication app;

        public BackendServer(string minClientVersion = null)
        {
            // Port 0 lets the system pick a free port, and the real address is read from app.Urls
            // after the start.
            app = Backend.Server.Build("http://127.0.0.1:0", minClientVersion);
            app.StartAsync().GetAwaiter().GetResult();
            Url = app.Urls.First();
            BaseApiClient.Instance.BaseUrl = Url;
            BaseApiClient.Instance.JwtToken = "";
        }

        public string Url { get; }

        public void Dispose()
        {
            BaseApiClient.Instance.JwtToken = "";
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
