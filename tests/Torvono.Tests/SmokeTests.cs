using Xunit;

namespace Torvono.Tests
{
    public class SmokeTests : GameTest
    {
        [Fact]
        public void Starts()
        {
            if (Fresh()) return;
            Start("-batchmode");
            Wait(1f);
            Assert.Contains("Level  1", Screen);
        }

        [Fact]
        public void StartsAgain()
        {
            if (Fresh()) return;
            Start("-batchmode");
            Wait(1f);
            Assert.Contains("Level  1", Screen);
        }
    }
}
