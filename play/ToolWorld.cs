/*
 * Lays out the level as box colliders under one root and the story as trigger zones, doors,
 * principle walls and a theory station, with every waypoint under a second root. The constructor
 * creates both roots. Build raises the floors, stairs and walls, and BuildStory adds the story
 * objects. Doors and conditional triggers are not wired directly: Entry collects them in one list
 * and Principle collects the principle canvases in another. As its last steps, BuildStory hands
 * both lists to a WorldObjectManager and a PrincipleManager. Wall gaps and doors share the same
 * 1.4 m width and positions, so each door fills one gap.
 */
using System.Collections.Generic;
using ConsolePlayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Play.Ui;

namespace Play
{
    public static partial class Tool
    {
        /// <summary>
        /// Die Räume der Welt, ihre Türen und die Auslöser der Geschichte. Die Lage folgt den gespeicherten Positionen der
        /// Testfälle: unten (Boden y = 0) die Eingangshalle, von ihr durch "door first" ein Gang und eine Treppe hinauf;
        /// oben (Boden y = 3) Raum 1 (x 2..8, z -6..2), dahinter der Theorieraum (z -12..-6), Raum 2 (z 2..8), Raum 3
        /// (x -6..2, z -6..8) und Raum 4 (z 8..15). Ein Auslöser mit Guide-Tutorial heißt wie sein Schlüssel im
        /// WorldObjectManager, seine Wegpunkte liegen unter "Waypoints".
        /// </summary>
        private sealed partial class World
        {
            /// <summary>
            /// This is the top surface of the upper floor, and the twelve 0.25 m steps end exactly
            /// on it (12 × 0.25 = 3).
            /// </summary>
            private const float Upper = 3f;
            /// <summary>
            /// The layer is looked up once by name; Zone and TheoryStation put their triggers on
            /// it.
            /// </summary>
            private static readonly int IgnoreRaycast = LayerMask.NameToLayer("Ignore Raycast");
            private readonly GameObject player, hud;
            private readonly Camera camera;
            private readonly Transform root, waypoints;
            /// <summary>
            /// Both lists are filled during BuildStory and handed to their managers only at its
            /// end.
            /// </summary>
            private readonly List<WorldObjectManager.WorldObjectEntry> entries = new List<WorldObjectManager.WorldObjectEntry>();
            private readonly List<PrincipleManager.PrincipleUI> principles = new List<PrincipleManager.PrincipleUI>();

            /// <summary>
            /// Build sets this to a theory-room point facing +x (yaw 90); it is null until Build
            /// has run.
            /// </summary>
            public Transform StaticGuideSpot { get; private set; }

            public World(GameObject player, Camera camera, GameObject hud)
            {
                this.player = player;
                this.camera = camera;
                this.hud = hud;
                root = new GameObject("World").transform;
                waypoints = new GameObject("Waypoints").transform;
            }

            // ---------- Räume ----------

            public void Build()
            {
                // Eingangshalle und Gang (unten); der Boden, auf den der ToolSceneInitializer wartet
                Box("Floor_01", new Vector3(10f, -0.2f, 4f), new Vector3(20f, 0f, 20f));
                // The hall floor covers x 10..20, z 4..20, and the corridor covers x 14..18, z
                // -3..4; both tops are at y 0.
                Box("CorridorFloor", new Vector3(14f, -0.2f, -3f), new Vector3(18f, 0f, 4f));
                Wall(10f, 20f, 20f, 20f, 0f);
                Wall(20f, 4f, 20f, 20f, 0f);
                Wall(10f, 4f, 10f, 20f, 0f);
                // The cuts 16 and 20.7 give pieces x 10..15.3 and 16.7..20, which leaves the
                // opening that DoorFirst fills.
                Wall(10f, 4f, 20f, 4f, 0f, 16f);
                Wall(18f, -3f, 18f, 4f, 0f);
                Wall(14f, -3f, 18f, -3f, 0f);
                // The corridor's west wall stops at z -0.5 and resumes below z -2.5, leaving the 2
                // m opening where the stairs start at x 14.
                Wall(14f, -0.5f, 14f, 4f, 0f);
                Wall(14f, -3f, 14f, -2.5f, 0f);

                // Treppe vom Gang nach oben in Raum 1: zwölf Stufen zu 25 cm
                for (int i = 1; i <= 12; i++)
                    Box("Step" + i, new Vector3(14f - 0.5f * i, 0f, -2.5f), new Vector3(14.5f - 0.5f * i, 0.25f * i, -0.5f));
                // The walls flank the stair band z -2.5..-0.5 from x 14 to x 8. The last step, 12,
                // spans x 8..8.5 and tops out at Upper.
                Box("StairWallSouth", new Vector3(8f, 0f, -2.7f), new Vector3(14f, 6f, -2.5f));
                Box("StairWallNorth", new Vector3(8f, 0f, -0.5f), new Vector3(14f, 6f, -0.3f));

                // Oben: ein Boden für die Räume 1-4 und den Theorieraum
                Box("UpperFloor", new Vector3(-6f, Upper - 0.2f, -6f), new Vector3(8f, Upper, 15f));
                Box("TheoryFloor", new Vector3(2f, Upper - 0.2f, -12f), new Vector3(8f, Upper, -6f));
                // The gap at z -1.5 is where the stairs reach the upper floor at x 8.
                Wall(8f, -6f, 8f, 15f, Upper, -1.5f);
                Wall(-6f, -6f, -6f, 15f, Upper);
                Wall(-6f, 15f, 8f, 15f, Upper);
                // The gaps in these inner walls match the doors placed by BuildStory: TheoryDoor
                // (6, -6), Door12 (5, 2), Door24 (5, 8), Door34 (-2.5, 8), Door13 (2, -2.5) and
                // Door23 (2, 6).
                Wall(-6f, -6f, 8f, -6f, Upper, 6f);   // Raum 1 | Theorieraum
                Wall(2f, 2f, 8f, 2f, Upper, 5f);      // Raum 1 | Raum 2
                Wall(2f, 8f, 8f, 8f, Upper, 5f);      // Raum 2 | Raum 4
                Wall(-6f, 8f, 2f, 8f, Upper, -2.5f);  // Raum 3 | Raum 4
                // The cuts -2.5, 6 and the end cut 8.7 give the pieces z -6..-3.2, -1.8..5.3 and
                // 6.7..8.
                Wall(2f, -6f, 2f, 8f, Upper, -2.5f, 6f); // Raum 1, 2 | Raum 3
                Wall(2f, -12f, 2f, -6f, Upper);
                Wall(8f, -12f, 8f, -6f, Upper);
                Wall(2f, -12f, 8f, -12f, Upper);

                StaticGuideSpot = Point("StaticGuideSpot", new Vector3(3.5f, Upper, -9f), 90f);
            }

            /// <summary>
            /// The box centre is the midpoint of the two corners and the collider size is their
            /// difference, so each component of min must not exceed that of max.
            /// </summary>
            private GameObject Box(string name, Vector3 min, Vector3 max, Transform parent = null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent ?? root, false);
                go.transform.position = (min + max) * 0.5f;
                go.AddComponent<BoxCollider>().size = max - min;
                return go;
            }

            /// <summary>Eine 3 m hohe Wand von (x1, z1) nach (x2, z2) auf Höhe floor, mit 1,4 m breiten Durchgängen um die Stellen gaps.</summary>
            private void Wall(float x1, float z1, float x2, float z2, float floor, params float[] gaps)
            {
                // The wall runs along x when both z are equal and along z otherwise. Each call
                // here passes the smaller coordinate first, and the code needs that.
                bool alongX = z1 == z2;
                float from = alongX ? x1 : z1;
                // The extra cut at end + 0.7 makes the last pass stop the wall exactly at the end
                // point, and sorting puts the gaps in order along the wall.
                var cuts = new List<float>(gaps) { alongX ? x2 + 0.7f : z2 + 0.7f };
                cuts.Sort();
                foreach (float gap in cuts)
                {
                    // A piece ends 0.7 m before each cut and the next one starts 0.7 m after it,
                    // so each gap is 1.4 m wide. A piece of zero or negative length is skipped.
                    float to = gap - 0.7f;
                    if (to > from)
                        Box("Wall", alongX ? new Vector3(from, floor, z1 - 0.1f) : new Vector3(x1 - 0.1f, floor, from),
                            alongX ? new Vector3(to, floor + 3f, z1 + 0.1f) : new Vector3(x1 + 0.1f, floor + 3f, to));
                    from = gap + 0.7f;
                }
            }

            /// <summary>Eine Tür im Durchgang an (x, z) einer Wand; offen heißt: ausgeblendet (WorldObjectManager).</summary>
            private GameObject Door(string name, float x, float z, float floor, bool alongX)
            {
                // The door is 1.4 m along the wall, 0.2 m thick like the wall pieces and 2.5 m
                // high, so 0.5 m of the 3 m opening stays open above it.
                return Box(name, new Vector3(x - (alongX ? 0.7f : 0.1f), floor, z - (alongX ? 0.1f : 0.7f)),
                    new Vector3(x + (alongX ? 0.7f : 0.1f), floor + 2.5f, z + (alongX ? 0.1f : 0.7f)));
            }

            private Transform Point(string name, Vector3 position, float yaw = 0f)
            {
                var t = new GameObject(name).transform;
                t.SetParent(waypoints, false);
                t.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
                return t;
            }

            /// <summary>
            /// Points are named name_0, name_1 and so on, and the list keeps them in the order
            /// given.
            /// </summary>
            private List<Transform> Path(string name, params Vector3[] points)
            {
                var path = new List<Transform>();
                for (int i = 0; i < points.Length; i++) path.Add(Point(name + "_" + i, points[i]));
                return path;
            }

            /// <summary>
            /// Entry only queues a record, and nothing reaches a WorldObjectManager before the end
            /// of BuildStory, so each Entry must come first. Null key arrays become empty lists.
            /// </summary>
            private void Entry(string key, GameObject target, bool defaultState, string[] activeIf = null, string[] inactiveIf = null)
            {
                entries.Add(new WorldObjectManager.WorldObjectEntry
                {
                    entryKey = key,
                    targetObject = target,
                    defaultState = defaultState,
                    activeIfAnyCompleted = new List<string>(activeIf ?? new string[0]),
                    inactiveIfAnyCompleted = new List<string>(inactiveIf ?? new string[0]),
                });
            }

            // ---------- Die Geschichte: Auslöser, Türen, Prinzipien, Theorie ----------

            /// <summary>Ein Auslöser-Volumen (Trigger) von min bis max, aktiv oder nicht.</summary>
            private GameObject Zone(string name, Vector3 min, Vector3 max, bool active = true)
            {
                var go = Box(name, min, max);
                go.GetComponent<BoxCollider>().isTrigger = true;
                go.layer = IgnoreRaycast; // wie in Unity üblich: Auslöser verdecken nichts, was man anschaut
                // Each zone built inactive in BuildStory is also given to Entry with default state
                // false.
                go.SetActive(active);
                return go;
            }

            /// <summary>
            /// The guide type defaults to MovingGuide; the StaticNPC theory-room trigger is built
            /// with a null path.
            /// </summary>
            private GameObject GuideTrigger(string name, string tutorialKey, Vector3 min, Vector3 max, bool active, List<Transform> path, GuideType type = GuideType.MovingGuide)
            {
                var go = Zone(name, min, max, active);
                go.AddComponent<TutorialTrigger>().Set("tutorialKey", tutorialKey).Set("type", type).Set("pathWaypoints", path);
                return go;
            }

            public void BuildStory()
            {
                // Halle: Begrüßung am Start, dann nach Süden, dann nach Westen zur Wurfstation
                GuideTrigger("IntroTrigger", "Introduction", new Vector3(12.8f, 0f, 13f), new Vector3(16.8f, 2f, 16f), true,
                    Path("Intro", new Vector3(15.2f, 0f, 12.6f)));
                // Each Entry here lists the tutorial before it as activeIf and its own tutorial as
                // inactiveIf: Introduction then Introduction2, Introduction2 then ShootTutorial,
                // ShootTutorial then InputTutorial.
                Entry("StartTrigger2", GuideTrigger("StartTrigger2", "Introduction2", new Vector3(10f, 0f, 8.5f), new Vector3(20f, 2f, 11.5f), false,
                    Path("Intro2", new Vector3(15f, 0f, 8f))), false, new[] { "Introduction" }, new[] { "Introduction2" });
                var extended = Zone("extendedTrigger", new Vector3(12.5f, 0f, 4f), new Vector3(13.5f, 2f, 10f), false);
                // ExtendedTutorialTrigger takes its path under the field name waypoints. The
                // component is fetched back below for BuildShootStation.
                extended.AddComponent<ExtendedTutorialTrigger>().Set("tutorialKey", "ShootTutorial")
                    .Set("waypoints", Path("Shoot", new Vector3(11.5f, 0f, 9f)));
                Entry("extendedTrigger", extended, false, new[] { "Introduction2" }, new[] { "ShootTutorial" });

                // Eingabe-Übung an der Ostwand; danach führt der Guide zur ersten Tür
                var inputCanvas = WorldCanvas(root, "InputTutorial", new Vector3(19.85f, 1.6f, 8f), Quaternion.Euler(0f, -90f, 0f), new Vector2(160f, 100f));
                // The canvas sits at x 19.85 by the east wall and is turned -90° to face into the
                // hall. At 0.01 scale, 160×100 units make it 1.6 × 1 m.
                var field = InputField(inputCanvas.transform, "InputField", new Vector2(0f, 15f), new Vector2(140f, 30f), "input_tutorial_placeholder");
                // The handler is created before the button so that its OnButtonClick can be passed
                // in as the button's listener.
                var handler = inputCanvas.gameObject.AddComponent<TutorialButtonHandler>().Set("inputField", field).Set("objectToDeactivate", inputCanvas.gameObject);
                Button(inputCanvas.transform, "ConfirmButton", new Vector2(0f, -25f), new Vector2(100f, 30f), "input_tutorial_confirm", handler.OnButtonClick);
                // Mit E dockt der Spieler an diesem Canvas an (Maus frei zum Tippen), Escape löst ihn wieder
                var dockHint = Text(inputCanvas.transform, "DockHint", new Vector2(0f, -60f), new Vector2(160f, 20f), "press_e_hint", 12f).gameObject;
                // The stand point (18.3, 0, 8) lies 1.55 m in front of the canvas at the same z.
                inputCanvas.gameObject.AddComponent<CanvasInteractor>().Set("interactionHintUI", dockHint).Set("playerHUD", hud).Set("playerCameraTransform", camera.transform)
                    .Set("playerStandPoint", Point("InputStandPoint", new Vector3(18.3f, 0f, 8f))).Set("canvasTarget", inputCanvas.transform);
                Entry("input canvas", inputCanvas.gameObject, false, new[] { "ShootTutorial" }, new[] { "InputTutorial" });
                BuildShootStation(extended.GetComponent<ExtendedTutorialTrigger>(), inputCanvas.gameObject);
                BuildTutorialDesk();
                Entry("FirstRoomTutorial", GuideTrigger("FirstRoomTutorial", "FirstRoomTutorial", new Vector3(16f, 0f, 6f), new Vector3(20f, 2f, 10f), false,
                    Path("DoorFirst", new Vector3(16f, 0f, 5.6f))), false, new[] { "InputTutorial" }, new[] { "FirstRoomTutorial" });
                // DoorFirst fills the x 16 gap of the hall's south wall and starts with default
                // state true.
                Entry("door first", Door("DoorFirst", 16f, 4f, 0f, true), true, null, new[] { "FirstRoomTutorial" });

                // Raum 1: das erste Prinzip; der Guide kommt über Gang und Treppe nach
                GuideTrigger("Principle1Trigger", "Principle1Tutorial", new Vector3(6.2f, Upper, -2.5f), new Vector3(8f, Upper + 2f, -0.5f), true,
                    Path("Principle1", new Vector3(16f, 0f, 3f), new Vector3(16f, 0f, -1.5f), new Vector3(8.4f, Upper, -1.5f), new Vector3(5f, Upper, -2.6f)));
                // Principle 1 hangs on Raum 1's wall at z -6, 1.6 m above the upper floor, facing
                // +z.
                Principle("1", new Vector3(3.2f, Upper + 1.6f, -5.85f), 0f);
                BuildDiaryRoom();
                BuildDiary();
                Entry("theorydoor", Door("TheoryDoor", 6f, -6f, Upper, true), true, null, new[] { "Principle1Tutorial" });

                // Theorieraum: der statische Guide erklärt ihn, die Station spielt den Vortrag "PJBLOverview"
                Entry("theoryIntroductionFinished", GuideTrigger("TheoryRoomTrigger", "TheoryRoomTutorial", new Vector3(5f, Upper, -7.6f), new Vector3(7f, Upper + 2f, -6.2f), false,
                    null, GuideType.StaticNPC), false, new[] { "FirstRoomTutorial" }, new[] { "TheoryRoomTutorial" });
                TheoryStation("PJBLOverview", new Vector3(6f, Upper, -10f));
                BuildFacingThings();

                // Raum 2, 3, 4: die weiteren Prinzipien; die Türen öffnen die Tutorials, die letzte der Schlüssel
                Entry("principle 1 - 2 door", Door("Door12", 5f, 2f, Upper, true), true, null, new[] { "Principle1Tutorial3" });
                Entry("Principle2trigger", GuideTrigger("Principle2Trigger", "Principle2Tutorial", new Vector3(4f, Upper, 2.4f), new Vector3(6f, Upper + 2f, 3.6f), false,
                    Path("Principle2", new Vector3(5f, Upper, 1f), new Vector3(6.5f, Upper, 5f))), false, new[] { "Principle1Tutorial3" }, new[] { "Principle2Tutorial" });
                Principle("2", new Vector3(7.85f, Upper + 1.6f, 4f), -90f);
                BuildDesk();

                Entry("principle 2 - 3 door", Door("Door23", 2f, 6f, Upper, false), true, null, new[] { "Principle2Tutorial3" });
                // Door13 fills the z -2.5 gap between Raum 1 and Raum 3, and Door23 the z 6 gap
                // between Raum 2 and Raum 3.
                Entry("principle 1 - 3 door", Door("Door13", 2f, -2.5f, Upper, false), true, null, new[] { "Principle3Tutorial2" });
                GuideTrigger("Principle3Trigger", "Principle3Tutorial", new Vector3(0.5f, Upper, 5f), new Vector3(1.8f, Upper + 2f, 7f), true,
                    Path("Principle3", new Vector3(3.5f, Upper, 6f), new Vector3(0f, Upper, 6f), new Vector3(-1f, Upper, 3f)));
                Principle("3", new Vector3(-5.85f, Upper + 1.6f, 0f), 90f);
                Column("Column3", new Vector3(-1.9f, Upper, 7.4f), 180f);
                Entry("principle3trigger2", GuideTrigger("Principle3Trigger2", "Principle3Tutorial2", new Vector3(-4f, Upper, 0f), new Vector3(1.8f, Upper + 2f, 4f), false,
                    Path("Column3", new Vector3(-1.9f, Upper, 6.26f))), false, new[] { "Principle3Tutorial" }, new[] { "Principle3Tutorial2" });
                Entry("principle3trigger3", GuideTrigger("Principle3Trigger3", "Principle3Tutorial3", new Vector3(-4f, Upper, 3f), new Vector3(0f, Upper + 2f, 7.5f), false,
                    Path("Principle3c", new Vector3(-1f, Upper, 4f))), false, null, new[] { "Principle3Tutorial3" });

                // The key is a 0.2 × 0.1 × 0.2 m box on the Raum 3 floor, and the Rigidbody makes
                // it a dynamic physics body.
                var key = Box("Key", new Vector3(-3.6f, Upper, 5.4f), new Vector3(-3.4f, Upper + 0.1f, 5.6f));
                key.tag = InteractTag;
                key.AddComponent<Rigidbody>();
                key.AddComponent<KeyPickup>();
                Entry("principle3key", key, false, new[] { "Principle3Tutorial3" }, new[] { "Principle4Tutorial" });

                var keyDoor = Door("Door34", -2.5f, 8f, Upper, true);
                keyDoor.tag = InteractTag;
                // The doorID repeats this door's Entry key, and onOpenActivateWorldObjectKey names
                // the principle4trigger Entry below, so these strings must match those keys
                // exactly.
                keyDoor.AddComponent<DoorInteraction>().Set("doorID", "principle 3 - 4 door").Set("requiresKeyPickedUp", true)
                    .Set("onOpenActivateWorldObjectKey", "principle4trigger");
                Entry("principle 3 - 4 door", keyDoor, true, null, new[] { "Principle4Tutorial" });
                Entry("principle 1 - 4 door", Door("Door24", 5f, 8f, Upper, true), true, null, new[] { "Principle4Tutorial" });
                // This trigger has no activeIf key; the key door above names it instead.
                Entry("principle4trigger", GuideTrigger("Principle4Trigger", "Principle4Tutorial", new Vector3(-3.5f, Upper, 8.4f), new Vector3(-1.5f, Upper + 2f, 9.6f), false,
                    Path("Principle4", new Vector3(-2.5f, Upper, 7f), new Vector3(-3.6f, Upper, 11.4f))), false, null, new[] { "Principle4Tutorial" });
                Principle("4", new Vector3(-3f, Upper + 1.6f, 14.85f), 180f);
                BuildCollabCorner();
                BuildTerminal();
                BuildDrawingRoom();

                // WorldObjectManager receives the list object itself through its entries field,
                // while PrincipleManager receives its list through Set.
                new GameObject("WorldObjectManager").AddComponent<WorldObjectManager>().entries = entries;
                new GameObject("PrincipleManager").AddComponent<PrincipleManager>().Set("principleCanvases", principles);
            }

            /// <summary>
            /// Ein Prinzip-Canvas an der Wand (Blick in den Raum = yaw): davor die Zone, die PrincipleInteractionHandler
            /// beobachtet; das Canvas selbst ist das PrincipleTarget (E zeigt die Folien).
            /// </summary>
            private void Principle(string key, Vector3 position, float yaw)
            {
                // The holder carries the yaw rotation, so both the trigger box and the canvas are
                // laid out in its facing.
                Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
                var holder = new GameObject("Principle" + key) { tag = InteractTag };
                holder.transform.SetParent(root, false);
                holder.transform.SetPositionAndRotation(position, facing);
                var zone = holder.AddComponent<BoxCollider>();
                zone.isTrigger = true;
                // Offset (0, -0.6, 1.2) with size 2.4 × 2 × 2 puts the zone 0.2..2.2 m out from
                // the wall and, with the canvas centre 1.6 m up as in each call, from the floor to
                // 2 m high.
                zone.center = new Vector3(0f, -0.6f, 1.2f);
                zone.size = new Vector3(2.4f, 2f, 2f);
                holder.AddComponent<PrincipleInteractionHandler>().principleKey = key;

                // The canvas gets the holder's world position and rotation, and with raycaster
                // false it gets no GraphicRaycaster.
                var canvas = WorldCanvas(holder.transform, "Canvas", position, facing, new Vector2(200f, 150f), raycaster: false);
                canvas.gameObject.tag = InteractTag;
                // The size is in the canvas's local units, so at 0.01 scale the collider matches
                // the 2 × 1.5 m canvas and is 5 cm deep.
                canvas.gameObject.AddComponent<BoxCollider>().size = new Vector3(200f, 150f, 5f);
                canvas.gameObject.AddComponent<PrincipleTarget>().principleKey = key;
                var slide = CreateRect(canvas.transform, "Slide", Vector2.zero, new Vector2(200f, 150f)).gameObject.AddComponent<Image>();
                slide.raycastTarget = false;
                // Each principle gets its own 4×4 texture sprite, named after its key, shown on
                // the slide and stored as previewSprite.
                var preview = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                preview.name = $"Principle_{key}_Preview";
                slide.sprite = preview;
                principles.Add(new PrincipleManager.PrincipleUI { principleKey = key, canvasObject = holder, slideDisplayImage = slide, previewSprite = preview });
            }

            /// <summary>Eine Vortragsstation: Betreten startet den Vortrag; ab 2,5 m warnt der Guide, ab 4 m endet er.</summary>
            private void TheoryStation(string theoryKey, Vector3 floorPoint)
            {
                var station = new GameObject("TheoryStation_" + theoryKey) { layer = IgnoreRaycast };
                station.transform.SetParent(root, false);
                station.transform.position = floorPoint + Vector3.up * 1.6f; // auf Augenhöhe: gemessen wird zur Kamera
                // Two sphere triggers of radius 2.5 m and 4 m sit around the eye-height centre,
                // and the handler gets both references so it can tell them apart.
                var warn = station.AddComponent<SphereCollider>();
                warn.isTrigger = true;
                warn.radius = 2.5f;
                var stop = station.AddComponent<SphereCollider>();
                stop.isTrigger = true;
                stop.radius = 4f;
                var audio = station.AddComponent<AudioSource>();
                audio.playOnAwake = false;
                var handler = station.AddComponent<TheoryAudioHandler>();
                handler.theoryKey = theoryKey;
                handler.audioSource = audio;
                handler.warnCollider = warn;
                handler.stopCollider = stop;

                // The trigger is 1.6 × 1.6 m around the floor point and 2 m high. Passing true to
                // SetParent keeps that world placement under the raised station.
                var trigger = Zone("TheoryTrigger_" + theoryKey, floorPoint - new Vector3(0.8f, 0f, 0.8f), floorPoint + new Vector3(0.8f, 2f, 0.8f));
                trigger.transform.SetParent(station.transform, true);
                trigger.AddComponent<GeneralTheoryTrigger>().Set("audioHandler", handler).Set("myTheoryKey", theoryKey);
            }
        }
    }
}
