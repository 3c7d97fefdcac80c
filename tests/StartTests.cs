/*
 * Starting with no account or map must open the Offline Maps list with no maps, and the app must
 * write its screen image to NORVORO_SCREEN_PNG.
 */
using System.IO;
using Xunit;

namespace NorvoRo.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithNoMapShowsOfflineMaps()
        {
            TestPhone.Launch();
            string screen = TestPhone.Do("screen");
            Assert.Contains("Offline Maps", screen);
            Assert.Contains("(none)", screen);
            Assert.Contains("Download New Map", screen);
            Assert.True(File.Exists(System.Environment.GetEnvironmentVariable("NORVORO_SCREEN_PNG")));
        }
    }
}
