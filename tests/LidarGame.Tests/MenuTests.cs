using UnityEngine;
using Xunit;

namespace LidarGame.Tests
{
    public class MenuTests
    {
        [Fact]
        public void SplashShowsThenEndsOnTheMainMenu()
        {
            Game.Start();
            Game.Run(0.5f);
            Assert.Contains("LIDAFLOW", Game.Screen);
            Assert.Contains("Relevé LiDAR HD", Game.Screen);
            Assert.DoesNotContain("NOUVEAU JEU", Game.Screen);
            Game.Run(3.6f);
            string menu = Game.Screen;
            Assert.Contains("> NOUVEAU JEU", menu);
            Assert.Contains("OPTIONS", menu);
            Assert.Contains("QUITTER LE JEU", menu);
            Assert.Contains("Licence Ouverte", menu);
        }
    }
}
