using Xunit;

namespace StreetsOfLS.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesTheFilesAndTheMenuKeyOpensHome()
        {
            using (var play = new Play())
            {
                Assert.True(Play.Has("settings.json"));
                Assert.Contains("started. Menu key F3", Play.File("StreetsOfLS.log"));
                play.Do("key F3");
                Assert.Contains("MAIN MENU", play.Screen);
                play.Do("key F3", "frames 30");
                Assert.DoesNotContain("MAIN MENU", play.Screen);
            }
        }
    }
}
