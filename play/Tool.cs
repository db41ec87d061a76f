using System.Collections.Generic;
using ConsolePlayer;
using ithappy.Animals_FREE;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Play.Ui;

namespace Play
{
    /// <summary>
    /// Die Szene "Tool", die 3D-Welt: hier der Spieler mit Kamera, Fadenkreuz und "E drücken"-Hinweis, die Manager
    /// (ToolSceneInitializer, ToolInstanceManager, TutorialManager, GuideManager, StaticNPCManager, WorldObjectManager,
    /// PrincipleManager), die Guides und die Sprechblase. Räume, Türen und Auslöser baut ToolWorld.cs.
    /// Pfade für die Konsole: Player, PlayerCamera, PlayerHUD/Crosshair, PressE, TutorialCanvas (Title, Body), die Guides
    /// (Tiger, Penguin, Cat, Horse, Dog, Deer) und ihr "!" (ExclamationMark(Clone)).
    /// </summary>
    public static partial class Tool
    {
        /// <summary>Wo ein neuer Spieler steht (wie ApiService.CreateDefaultToolInstanceAsync), falls die Instanz nichts sagt.</summary>
        private static readonly Vector3 PlayerStart = new Vector3(14.818f, 0.055f, 14.46f);

        public static void Build()
        {
            EventSystem();
            GameObject player = BuildPlayer(out Camera camera, out GameObject hud);
            // Der TutorialManager wacht vor der Welt auf (wie mit Unitys Script Execution Order): die Säulen fragen ihn schon in OnEnable.
            BuildTutorialManager(camera);
            var world = new World(player, camera, hud);
            world.Build();

            var toolInstanceManager = new GameObject("ToolInstanceManager").AddComponent<ToolInstanceManager>().Set("player", player);
            new GameObject("ToolSceneInitializer").AddComponent<ToolSceneInitializer>().Set("toolInstanceManager", toolInstanceManager);

            BuildGuides(camera, world);
            world.BuildStory();
        }

        // ---------- Der Spieler ----------

        private static GameObject BuildPlayer(out Camera camera, out GameObject hudObject)
        {
            var player = new GameObject("Player") { tag = "Player", layer = LayerMask.NameToLayer("Player") };
            player.transform.SetPositionAndRotation(PlayerStart, Quaternion.Euler(0f, 181.75f, 0f));
            var body = player.AddComponent<CharacterController>();
            body.center = new Vector3(0f, 1f, 0f);
            body.radius = 0.4f;
            body.height = 2f;

            var cameraObject = new GameObject("PlayerCamera") { tag = "MainCamera" };
            cameraObject.transform.SetParent(player.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();

            var controller = player.AddComponent<PlayerController>();
            controller.playerCamera = camera;
            player.AddComponent<PlayerGrabAndShoot>();
            player.AddComponent<PlayerControllerManager>();
            player.AddComponent<ScreenshotCapture>();

            // HUD: Fadenkreuz in der Bildmitte, darüber der "E drücken"-Hinweis (beide keine Klickziele)
            Transform hud = Canvas("PlayerHUD").transform;
            hudObject = hud.gameObject;
            var crosshair = CreateRect(hud, "Crosshair", Vector2.zero, new Vector2(12f, 12f)).gameObject.AddComponent<Image>();
            crosshair.raycastTarget = false;
            var pressE = CreateRect(hud, "PressE", new Vector2(0f, -80f), new Vector2(400f, 60f)).gameObject;
            Text(pressE.transform, "Label", Vector2.zero, new Vector2(400f, 60f), "press_e_hint", 32f);

            cameraObject.AddComponent<PlayerInteraction>()
                .Set("interactableLayer", (LayerMask)~(1 << LayerMask.NameToLayer("Player") | 1 << LayerMask.NameToLayer("Ignore Raycast")))
                .Set("crosshairImage", crosshair)
                .Set("tagCanvas", pressE)
                .Set("targetTags", new List<string> { InteractTag });
            return player;
        }

        /// <summary>Das Tag, bei dem PlayerInteraction "E drücken" einblendet (der GuideManager setzt es auch am Guide).</summary>
        private const string InteractTag = "ePress";

        // ---------- Tutorials: Manager, Sprechblase über dem Guide ----------

        private static void BuildTutorialManager(Camera camera)
        {
            var tutorialCanvas = WorldCanvas(null, "TutorialCanvas", Vector3.zero, Quaternion.identity, new Vector2(600f, 300f), raycaster: false);
            tutorialCanvas.gameObject.AddComponent<UIFollowTarget>();
            // Der Anker hält die Dialogbox an einer festen Stelle im Bild (unten in der Mitte), wo immer der Guide steht.
            var anchor = CreateRect(tutorialCanvas.transform, "DialogueAnchor", Vector2.zero, new Vector2(600f, 300f));
            anchor.gameObject.AddComponent<DialogueUIAnchor>().Set("targetCamera", camera);
            var box = CreateRect(anchor, "DialogBox", Vector2.zero, new Vector2(600f, 300f));
            box.gameObject.AddComponent<Image>().raycastTarget = false;
            var title = Text(box, "Title", new Vector2(0f, 110f), new Vector2(560f, 60f), null, 36f);
            var text = Text(box, "Body", new Vector2(0f, -30f), new Vector2(560f, 200f), null, 28f);

            var manager = new GameObject("TutorialManager");
            var voice = manager.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            manager.AddComponent<TutorialManager>()
                .Set("tutorialCanvas1", tutorialCanvas.gameObject)
                .Set("titleText1", title)
                .Set("bodyText1", text)
                .Set("tutorialAudioSource", voice)
                // Die Begrüßung und die Erklärung am Schreibtisch (der Spieler sitzt) beginnen, sobald der Guide da ist;
                // alle anderen Tutorials warten auf E.
                .Set("immediateStartTutorialKeys", new List<string> { "Introduction", "Principle2Tutorial2" });
        }

        // ---------- Guides: sechs laufende (GuideManager), sechs statische (StaticNPCManager) ----------

        private static void BuildGuides(Camera camera, World world)
        {
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var mark = new GameObject("ExclamationMark");
            mark.transform.SetParent(prefabs.transform, false);
            mark.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(1f, 0.9f, 0f) };

            var guideManager = new GameObject("GuideManager");
            var staticManager = new GameObject("StaticNPCManager");
            var guides = new GameObject[6];
            var statics = new GameObject[6];
            for (int i = 0; i < guides.Length; i++)
            {
                string animal = ((GuideEnum)i).ToString();
                guides[i] = new GameObject(animal);
                guides[i].SetActive(false);
                guides[i].transform.SetParent(guideManager.transform, false);
                guides[i].transform.position = new Vector3(15.67f, 0.1f, 11.73f);
                var body = guides[i].AddComponent<CharacterController>();
                body.center = new Vector3(0f, 0.5f, 0f);
                body.radius = 0.5f;
                body.height = 1f;
                guides[i].AddComponent<CreatureMover>();
                guides[i].AddComponent<AnimalGuide>()
                    .Set("playerCameraTransform", camera.transform)
                    .Set("exclamationMarkPrefab", mark);

                statics[i] = new GameObject(animal + "Static");
                statics[i].transform.SetParent(staticManager.transform, false);
                statics[i].AddComponent<CapsuleCollider>().center = new Vector3(0f, 0.5f, 0f);
                statics[i].AddComponent<AnimalStaticNPC>().Set("playerCameraTransform", camera.transform);
            }
            guideManager.AddComponent<GuideManager>().Set("guideModels", guides);
            staticManager.AddComponent<StaticNPCManager>().Set("staticAnimalModels", statics).Set("spawnPoint", world.StaticGuideSpot);
        }
    }
}
