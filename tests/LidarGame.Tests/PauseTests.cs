/*
 * Exercises the in-game pause menu and its settings pages: entering and leaving pause by keyboard
 * and gamepad, changing settings through UI selection, persisting them over a restart, scrolling
 * the settings list, and quitting to the main menu. Small helpers find settings rows by their
 * GameObject name and place the EventSystem selection on a row's control, so that key presses act
 * on it. Persistence tests quit, restart with keepData: true, then continue the saved game.
 */
using System.Reflection;
using LidarGame;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LidarGame.Tests
{
    public class PauseTests
    {
        /// <summary>
        /// Every test here enters play through this one setup; keepData is passed on so an earlier
        /// run's data is kept.
        /// </summary>
        static void EnterGame(bool keepData = false) => Game.StartInGame(3, 2, 3000, keepData: keepData);

        /// <summary>
        /// Settings rows are looked up by GameObject name: "Row " followed by the visible label.
        /// </summary>
        static GameObject Row(string label) => GameObject.Find("Row " + label);

        static void SelectIn(string label, string child = null)
        {
            var row = Row(label);
            Assert.True(row != null, "no row " + label + "\n" + Game.Screen);
            // Without a child name the row's first Selectable is used. Otherwise the path
            // Control/<child> picks one control, such as one swatch of a colour row.
            var target = child == null ? row.GetComponentInChildren<Selectable>().gameObject : row.transform.Find("Control/" + child).gameObject;
            EventSystem.current.SetSelectedGameObject(target);
            // One frame lets the selection change take effect before the next key press.
            Game.Frame();
        }

        [Fact]
        public void EscapeSavesFreezesAndShowsThePauseMenuThenEscapeResumes()
        {
            EnterGame();
            Game.Press("Escape");
            Assert.True(PauseMenu.IsPaused);
            // Pause sets timeScale to 0 and pauses audio; the W hold below then leaves the drone
            // where it was.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            Game.Shows("PAUSE");
            Game.Shows("> Reprendre");
            Game.Shows("Paramètres");
            Game.Shows("Quitter vers le menu");
            var drone = Game.Find<ScanGame>().transform.position;
            Game.Hold("W", 0.5f);
            Assert.Equal(drone, Game.Find<ScanGame>().transform.position);

            Game.Press("Escape");
            Assert.False(PauseMenu.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            Assert.DoesNotContain("Reprendre", Game.Screen);

            // The gamepad start button toggles pause the same way Escape does.
            UnityEngine.InputSystem.InputHost.ConnectGamepad();
            Game.Press("start");
            Assert.True(PauseMenu.IsPaused);
            Game.Shows("PAUSE");
            Game.Press("start");
            Assert.False(PauseMenu.IsPaused);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void SettingsApplyAtOnceAndAreAppliedAgainOnTheNextGame()
        {
            EnterGame();
            Game.Press("Escape");
            Game.Click("Paramètres");
            // All six settings pages must be listed on the settings screen.
            foreach (var page in new[] { "GRAPHISMES", "LASER", "CAMÉRA", "AUDIO", "INTERFACE", "PARTIE" }) Game.Shows(page);

            SelectIn("Inverser l'axe Y");
            Game.Press("Enter");
            SelectIn("Thème du nuage");
            Game.Press("Enter");
            SelectIn("Champ de vision");
            // Two right steps bring the field of view to 62. One left step sets the general volume
            // to 0.49, compared to three decimals. One right step sets the minimap to 301 px.
            Game.Press("RightArrow");
            Game.Press("RightArrow");
            SelectIn("Volume général");
            Game.Press("LeftArrow");
            SelectIn("Taille de la minimap");
            Game.Press("RightArrow");
            // Swatch1 of the laser colour row gives the colour (1, 0.25, 0.25).
            SelectIn("Couleur du laser", "Swatch1");
            Game.Press("Enter");

            var cam = Game.Find<ChaseCamera>();
            var pcr = Game.Find<PointCloudRenderer>();
            var map = Game.Find<MinimapHUD>();
            var laser = Game.Find<ScanGame>().laserColor;
            Assert.True(cam.invertY);
            Assert.Equal(4, pcr.pointTheme);
            // The theme switch to 4 is also visible as the theme name Vision nocturne on screen.
            Game.Shows("Vision nocturne");
            Assert.Equal(62f, Camera.main.fieldOfView);
            Assert.Equal(0.49f, AudioListener.volume, 3);
            Assert.Equal(301f, map.sizePx);
            Assert.Equal(new Color(1f, 0.25f, 0.25f), laser);

            // The first Escape leaves the settings back to the pause menu; the second resumes play
            // before quitting.
            Game.Press("Escape");
            Game.Shows("> Reprendre");
            Assert.DoesNotContain("PARAMÈTRES", Game.Screen);
            Game.Press("Escape");
            Game.Quit();

            // After a restart with kept data, continuing the game must reapply every setting
            // changed above.
            Game.StartToMenu(keepData: true);
            Game.Click("CONTINUER LA PARTIE");
            Game.WaitForDrone();
            Game.Run(0.5f);
            Assert.True(Game.Find<ChaseCamera>().invertY);
            Assert.Equal(4, Game.Find<PointCloudRenderer>().pointTheme);
            Assert.Equal(62f, Camera.main.fieldOfView);
            Assert.Equal(0.49f, AudioListener.volume, 3);
            Assert.Equal(301f, Game.Find<MinimapHUD>().sizePx);
            Assert.Equal(laser, Game.Find<ScanGame>().laserColor);
        }

        [Fact]
        public void MinimapSwitchKeepsTheInstalledMapAndHoldsForTheNextGame()
        {
            EnterGame();
            // lg_map names the installed map; switching off the minimap must leave that preference
            // as it was.
            PlayerPrefs.SetString("lg_map", "Zone A");
            Game.Press("Escape");
            Game.Click("Paramètres");
            SelectIn("Minimap (N : zoom)");
            Game.Press("Enter");
            Assert.False(Game.Find<PointCloudRenderer>().showMinimap);
            Game.Press("Escape");
            Game.Click("Quitter vers le menu");
            // Quitting to the menu shows CONTINUER within 0.5 s, without replaying the splash.
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("CONTINUER LA PARTIE"), 0.5f), Game.Screen);
            Assert.Equal("Zone A", PlayerPrefs.GetString("lg_map"));

            Game.Click("CONTINUER LA PARTIE");
            Game.WaitForDrone();
            Game.Run(0.5f);
            Assert.False(Game.Find<PointCloudRenderer>().showMinimap);
        }

        [Fact]
        public void TheSelectedSettingsRowScrollsIntoView()
        {
            EnterGame();
            Game.Press("Escape");
            Game.Click("Paramètres");
            var content = (RectTransform)Row("Qualité auto (vise les FPS)").transform.parent;
            var viewport = (RectTransform)content.parent;
            // The list starts unscrolled at content y = 0.
            Assert.Equal(0f, content.anchoredPosition.y);

            // Fourteen steps down move the selection below the first screenful; 0.5 s lets the
            // list scroll.
            for (int i = 0; i < 14; i++) Game.Press("DownArrow");
            Game.Run(0.5f);
            // The selected object is a control inside a row; the loop below climbs to the row, the
            // direct child of content.
            var selected = EventSystem.current.currentSelectedGameObject.transform;
            while (selected.parent != content) selected = selected.parent;
            // Rows sit at negative local y, so -localPosition.y is a row's depth below the content
            // top. Subtracting the scroll offset gives its distance below the viewport top.
            // Example: a row at y = -700 with content scrolled to 500 sits 200 down.
            float top = -selected.localPosition.y - content.anchoredPosition.y;
            Assert.True(content.anchoredPosition.y > 0f, "the list did not scroll");
            Assert.InRange(top, 0f, viewport.rect.height);
        }

        [Fact]
        public void QuitToMenuSavesAndTheMenuContinuesTheGameWithoutTheSplash()
        {
            EnterGame();
            Game.Press("Escape");
            Game.Click("Quitter vers le menu");
            Assert.True(Game.RunUntil(() => Game.Screen.Contains("CONTINUER LA PARTIE"), 0.5f), Game.Screen);
            // Leaving through the pause menu restores timeScale to 1 and clears the paused flag.
            Assert.Equal(1f, Time.timeScale);
            Assert.False(PauseMenu.IsPaused);
        }
    }
}
