/*
 * Drives the start-up screens through the test harness: the splash, the main menu, the options
 * page and the window-focus frame cap. Results are read from the rendered screen text and from
 * Unity state. Each test begins with Game.Start or Game.StartToMenu. Tests that pass keepData:
 * true restart over the data left by the previous run, to check that options persist.
 */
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
            // At 0.5 s the splash title is up and the menu is not; by 4.1 s in total (0.5 + 3.6)
            // the splash has ended.
            Game.Run(0.5f);
            Assert.Contains("LIDAFLOW", Game.Screen);
            Assert.Contains("Relevé LiDAR HD", Game.Screen);
            Assert.DoesNotContain("NOUVEAU JEU", Game.Screen);
            Game.Run(3.6f);
            string menu = Game.Screen;
            Assert.Contains("> NOUVEAU JEU", menu);
            Assert.Contains("OPTIONS", menu);
            Assert.Contains("QUITTER LE JEU", menu);
            // With no saved game the continue entry is absent, so the cursor opens on NOUVEAU JEU.
            Assert.DoesNotContain("CONTINUER LA PARTIE", menu);
            Assert.Contains("Licence Ouverte", menu);
        }

        [Fact]
        public void KeyPressSkipsTheSplashOnlyAfterItsGraceTime()
        {
            Game.Start();
            // The press at 0.9 s is ignored, since the menu is still absent 0.7 s later. The
            // second press at 1.6 s must bring the menu within 0.6 s, so the grace time lies
            // between 0.9 s and 1.6 s.
            Game.Run(0.9f);
            Game.Press("Space");
            Game.Run(0.7f);
            Assert.DoesNotContain("NOUVEAU JEU", Game.Screen);
            Game.Press("Space");
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("NOUVEAU JEU"), 0.6f));
            // 0.9 + 0.7 + 0.6 = 2.2 s bounds the total, showing that the key, not the splash
            // running out, ended it.
            Assert.True(Time.unscaledTime < 2.2f);
        }

        [Fact]
        public void OptionsChangedByKeysAreKeptForTheNextStart()
        {
            Game.StartToMenu();
            // Without a save the menu reads NOUVEAU JEU, OPTIONS, QUITTER, so one step down
            // reaches OPTIONS.
            Game.Press("DownArrow");
            Game.Press("Enter");
            string page = Game.Screen;
            Assert.Contains("> 50 %", page);
            Assert.Contains("Sensibilité manette", page);
            Assert.Contains("90°/s", page);
            Assert.Contains("Inverser l'axe Y", page);

            // One right step moves the selected 50 % value by one point to 51 %. Two rows further
            // down, Enter turns that row to NON.
            Game.Press("RightArrow");
            Assert.Contains("> 51 %", Game.Screen);
            Game.Press("DownArrow");
            Game.Press("DownArrow");
            Game.Press("Enter");
            Assert.Contains("> NON", Game.Screen);
            Game.Click("RETOUR");
            Assert.Contains("> NOUVEAU JEU", Game.Screen);
            Game.Quit();

            // keepData reuses what the first run stored; the unselected VSync row shows two spaces
            // where the cursor would be.
            Game.StartToMenu(keepData: true);
            Game.Click("OPTIONS");
            page = Game.Screen;
            Assert.Contains("51 %", page);
            Assert.Contains("VSync\n  NON", page);
        }

        [Fact]
        public void VisualEffectsToggleSwitchesTheCameraPostFx()
        {
            Game.StartToMenu();
            var fx = Game.Find<CameraPostFx>();
            Assert.True(fx.enabled);
            Game.Click("OPTIONS");
            // Three steps down from the first options row reach the visual-effects toggle; each
            // Enter flips CameraPostFx.enabled.
            for (int i = 0; i < 3; i++) Game.Press("DownArrow");
            Game.Press("Enter");
            Assert.False(fx.enabled);
            Game.Press("Enter");
            Assert.True(fx.enabled);
        }

        [Fact]
        public void EscapeKeepsTheMenuAndQuitEndsTheProgram()
        {
            Game.StartToMenu();
            // Escape on the main menu neither quits nor leaves the menu; only the QUITTER entry
            // sets Host.QuitRequested.
            Game.Press("Escape");
            Assert.False(Host.QuitRequested);
            Assert.Contains("> NOUVEAU JEU", Game.Screen);
            Game.Click("QUITTER LE JEU");
            Assert.True(Host.QuitRequested);
        }

        [Fact]
        public void LosingFocusCapsTheFrameRateUntilItReturns()
        {
            Game.StartToMenu();
            // The 144 set before focus is lost must come back on refocus, so the cap of 10 and
            // vSync 0 hold only while unfocused.
            Application.targetFrameRate = 144;
            Application.SetFocus(false);
            Assert.Equal(10, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Game.Run(0.2f);
            Application.SetFocus(true);
            Assert.Equal(144, Application.targetFrameRate);
        }
    }
}
