/*
 * Checks ClientVersion.IsAtLeast against Application.version. Parts compare as numbers (1.4.0 is
 * below 1.10.0) and a missing part counts as zero. An empty or unparsable minimum passes, while an
 * empty current version or one like v1 fails.
 */
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ClientVersionTests
    {
        [Theory]
        [InlineData("1.4.0", "1.4.0", true)]
        [InlineData("1.4.0", "1.3.9", true)]
        [InlineData("1.4.0", "1.10.0", false)]
        [InlineData("2", "2.0", true)]
        [InlineData("2", "2.1", false)]
        [InlineData("1.0.0", "", true)]
        [InlineData("1.0.0", "kaputt", true)]
        [InlineData("", "1.0.0", false)]
        [InlineData("v1", "1.0.0", false)]
        public void IsAtLeast_compares_the_player_version_with_the_minimum(string current, string minimum, bool expected)
        {
            Application.version = current;
            try { Assert.Equal(expected, ClientVersion.IsAtLeast(minimum)); }
            finally { Application.version = "1.0.0"; }
        }
    }
}
