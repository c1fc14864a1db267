/*
 * Each builder creates GameObjects and adds the components that drive its scene. The game and
 * tutorial scenes both build the same pause canvas through BuildPauseCanvas. Main returns whatever
 * RunConsole gives back, which becomes the process exit code.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace LidarGame
{
    /// <summary>
    /// The start: registers the three scenes of the build with the objects they held, loads "Menu",
    /// then runs the engine loop with the console on standard input.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            Start();
            return Host.RunConsole(Console.In);
        }

        public static void Start()
        {
            Host.RegisterScene("Menu", BuildMenu);
            Host.RegisterScene("Game", BuildGame);
            Host.RegisterScene("tuto", BuildTutorial);
            Host.Boot(typeof(Program).Assembly, "Menu");
        }

        static void BuildMenu()
        {
            var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
            // If the variable is not set, the manifest address is left empty rather than null.
            menu.tilesManifestUrl = Environment.GetEnvironmentVariable("LIDAFLOW_MANIFEST_URL") ?? "";
        }

        static void BuildGame()
        {
            // Tagging it MainCamera lets Camera.main return this camera.
            var cam = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener), typeof(FreeCamera));
            cam.tag = "MainCamera";

            // Without an EventSystem, the canvas's GraphicRaycaster gets no pointer events, so the
            // pause menu's controls could not be clicked.
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            BuildPauseCanvas();
            new GameObject("PointCloud").AddComponent<PointCloudRenderer>();
        }

        static void BuildPauseCanvas()
        {
            var canvasGo = new GameObject("Canvas", typeof(RectTransform));
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 40 draws this overlay above any overlay canvas with a lower sorting order.
            canvas.sortingOrder = 40;
            canvasGo.AddComponent<CanvasScaler>();
            canvasGo.AddComponent<GraphicRaycaster>();
            canvasGo.AddComponent<PauseMenu>();
            var panel = new GameObject("PauseMenu", typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(canvasGo.transform, false);
            // Anchors at 0 and 1 with zero offsets stretch the panel over the whole canvas.
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = Vector2.zero;
            panel.offsetMax = Vector2.zero;
        }

        static void BuildTutorial()
        {
            new GameObject("Tutorial").AddComponent<Tutorial>();
            BuildPauseCanvas();
        }
    }
}
