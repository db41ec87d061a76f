/*
 * Builds four parts of the tool world: the throwing station in the hall, the practice desk, the
 * room-two desk with monitor and chair, and objects that turn toward the player. Each builder
 * creates its objects, then wires components to them with chained Set calls. The calls draw on the
 * World's shared player, camera, hud, Upper height and StaticGuideSpot. Chair builds the seat used
 * by both desks and returns its inner pivot, so callers reach the seat object through its parent.
 * BuildShootStation needs an ExtendedTutorialTrigger and an input canvas created before it, and
 * BuildFacingThings reaches only the static guides that already exist when it runs.
 */
using System.Collections.Generic;
using ConsolePlayer;
using GalriDex;
using UnityEngine;
using UnityEngine.UI;
using static Play.Ui;

namespace Play
{
    public static partial class Tool
    {
        private sealed partial class World
        {
            // ---------- Die Wurfstation (Halle, Westseite) ----------

            /// <summary>
            /// Zwei Bälle (Tag "Ball") in einer BallResetZone, die Zielscheibe an der Westwand mit dem TutorialCollisionHandler
            /// (ein Treffer beendet das ShootTutorial, der Guide führt zur Eingabe-Übung, die erst dann erscheint), dazu die
            /// Kugel und das Hinweisschild, die der ExtendedTutorialTrigger einblendet; das Schild schließt ein ObjectDeactivator.
            /// </summary>
            private void BuildShootStation(ExtendedTutorialTrigger extended, GameObject inputCanvas)
            {
                var station = new GameObject("ShootStation").transform;
                station.SetParent(root, false);
                var zone = Zone("BallResetZone", new Vector3(10.1f, 0f, 8f), new Vector3(15f, 4f, 16f));
                // Passing true keeps the zone's world placement while it moves under the station.
                zone.transform.SetParent(station, true);
                var balls = new List<GameObject>();
                for (int i = 0; i < 2; i++)
                {
                    // The same "Ball" tag is handed to the target handler below as targetTag;
                    // changing one without the other breaks that pairing.
                    var ball = new GameObject("Ball" + (i + 1)) { tag = "Ball" };
                    ball.transform.SetParent(station, false);
                    // Each ball has radius 0.15, so y 0.15 rests it on the floor. The spacing of
                    // 0.6 puts the balls at z 10.5 and 11.1, leaving a gap of 0.3 between them.
                    ball.transform.position = new Vector3(11.2f, 0.15f, 10.5f + 0.6f * i);
                    ball.AddComponent<SphereCollider>().radius = 0.15f;
                    ball.AddComponent<Rigidbody>();
                    balls.Add(ball);
                }
                // The reset zone receives both balls in the same list order they were created.
                zone.AddComponent<BallResetZone>().Set("ballReferences", balls);

                var target = Box("ShootTarget", new Vector3(10f, 1f, 12.5f), new Vector3(10.3f, 2.2f, 13.5f));
                target.transform.SetParent(station, true);
                // After a one-second delay, the handler is given the target itself to deactivate,
                // the input canvas to activate, and a path to (18.6, 0, 10.2). The input canvas
                // comes from the caller, so it already exists at this point.
                target.AddComponent<TutorialCollisionHandler>().Set("nextTutorialKey", "InputTutorial").Set("targetTag", "Ball")
                    .Set("delayBeforeAction", 1f).Set("objectToDeactivate1", target).Set("objectToActivateNext", inputCanvas)
                    .Set("nextWaypoints", Path("Input", new Vector3(18.6f, 0f, 10.2f)));
                Entry("shoot station", station.gameObject, true, null, new[] { "ShootTutorial" });

                var sphere = new GameObject("ShootSphere");
                sphere.transform.SetParent(station, false);
                // Placed at the balls' x of 11.2, 2.4 up and at z 13, beside the target's z range
                // of 12.5 to 13.5.
                sphere.transform.position = new Vector3(11.2f, 2.4f, 13f);
                sphere.AddComponent<SphereCollider>().radius = 0.2f;
                var label = WorldCanvas(sphere.transform, "Label", sphere.transform.position, Quaternion.identity, new Vector2(120f, 30f), raycaster: false);
                Text(label.transform, "Text", Vector2.zero, new Vector2(120f, 30f), "shoot_target_label", 16f);
                // The offset of 0.4 is twice the sphere's collider radius of 0.2.
                label.gameObject.AddComponent<BillboardSphere>().yOffset = 0.4f;

                // Turned 180 degrees about the vertical axis and placed at z 15.9, just inside the
                // reset zone's far edge at z 16.
                var sign = WorldCanvas(station, "ShootSign", new Vector3(12.5f, 1.6f, 15.9f), Quaternion.Euler(0f, 180f, 0f), new Vector2(160f, 90f));
                Text(sign.transform, "Text", new Vector2(0f, 15f), new Vector2(150f, 50f), "shoot_hint", 12f);
                // The Animator is created inline and handed over in the same chain; the
                // deactivator targets its own sign, with a 0.5 second delay.
                var deactivator = sign.gameObject.AddComponent<ObjectDeactivator>().Set("targetObject", sign.gameObject)
                    .Set("animator", sign.gameObject.AddComponent<Animator>()).Set("delayBeforeDeactivate", 0.5f);
                Button(sign.transform, "CloseButton", new Vector2(0f, -30f), new Vector2(80f, 20f), "close", deactivator.DeactivateWithAnimation);
                // Both objects go to the trigger passed in, so this method must run after that
                // trigger has been created.
                extended.Set("sphereToActivate", sphere).Set("canvasToActivate", sign.gameObject);
            }

            // ---------- Der Übungs-Schreibtisch (Halle, Nordosten): DesktopTutorial ----------

            private void BuildTutorialDesk()
            {
                var station = new GameObject("TutorialDesk").transform;
                station.SetParent(root, false);
                Box("Desk", new Vector3(17.2f, 0f, 18.9f), new Vector3(18.8f, 0.8f, 19.5f), station);
                // Chair returns the inner ChairBase, so the chair's root object is reached below
                // through chairBase.parent.
                Transform chairBase = Chair("TutorialChair", station, new Vector3(18f, 0f, 17.2f), 0f, out Camera chairCamera);

                var desktop = Canvas("TutorialDesktopUI");
                // Unlike DesktopUI in BuildDesk, this canvas is moved under the station without
                // keeping its world position.
                desktop.transform.SetParent(station, false);
                Text(desktop.transform, "Title", new Vector2(0f, 200f), new Vector2(1000f, 80f), "desktop_title", 48f);
                // The controller goes on the chair root, which is also the object that Chair
                // tagged for interaction and gave the seat collider.
                var chair = chairBase.parent.gameObject.AddComponent<TutorialChairController>();
                // The lambda captures the controller created on the line above and passes false to
                // close the desktop UI.
                Button(desktop.transform, "StandUpButton", new Vector2(0f, -200f), new Vector2(360f, 64f), "desktop_stand_up", () => chair.ToggleDesktopUI(false));
                // Hidden only after its title and button exist, so the UI starts closed but
                // complete.
                desktop.gameObject.SetActive(false);
                // PlayerController is found because BuildPlayer adds it to the player.
                chair.Set("chairCamera", chairCamera).Set("playerObj", player).Set("movementScript", player.GetComponent<PlayerController>())
                    .Set("desktopUI", desktop.gameObject);
                // chairBase is a public field, so it is assigned directly instead of through Set.
                chair.chairBase = chairBase;

                // The trigger spans x 16 to 20 and z 16 to 19, which encloses the chair at (18,
                // 17.2).
                GuideTrigger("DesktopTrigger", "DesktopTutorial", new Vector3(16f, 0f, 16f), new Vector3(20f, 2f, 19f), true,
                    Path("Desktop", new Vector3(16.5f, 0f, 17.5f))).transform.SetParent(station, true);
                Entry("Desktop", station.gameObject, true, null, new[] { "DesktopTutorial" });
            }

            /// <summary>
            /// Ein Sessel: der Sockel (Collider, E zum Hinsetzen) mit dem drehbaren chairBase, darin die Sessel-Kamera
            /// (Tag MainCamera, aus, bis man sitzt); Blick (yaw) zum Tisch.
            /// </summary>
            private Transform Chair(string name, Transform parent, Vector3 position, float yaw, out Camera chairCamera)
            {
                // The InteractTag matches the targetTags list that BuildPlayer gives
                // PlayerInteraction, which is how the "E" hint picks the chair up.
                var chair = new GameObject(name) { tag = InteractTag };
                chair.transform.SetParent(parent, false);
                chair.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
                var seat = chair.AddComponent<BoxCollider>();
                // With center 0.45 and height 0.9, the seat collider spans y 0 to 0.9 above the
                // chair origin.
                seat.center = new Vector3(0f, 0.45f, 0f);
                seat.size = new Vector3(0.7f, 0.9f, 0.7f);
                var chairBase = new GameObject("ChairBase").transform;
                chairBase.SetParent(chair.transform, false);
                var view = new GameObject("ChairCamera") { tag = "MainCamera" };
                view.transform.SetParent(chairBase, false);
                // The seated eye height of 1.2 is below the player camera's standing height of
                // 1.6.
                view.transform.localPosition = new Vector3(0f, 1.2f, 0f);
                chairCamera = view.AddComponent<Camera>();
                var listener = view.AddComponent<AudioListener>();
                // The listener is disabled and the camera object is deactivated, so at build time
                // the player's camera is the only active camera and AudioListener.
                listener.enabled = false;
                view.SetActive(false);
                return chairBase;
            }

            // ---------- Der Schreibtisch in Raum 2: ChairController, Monitor, Desktop-UI ----------

            private void BuildDesk()
            {
                var desk = Box("Desk2", new Vector3(3.2f, Upper, 7.2f), new Vector3(4.8f, Upper + 0.8f, 7.8f));
                desk.tag = "Desktop";
                var monitor = Box("Monitor", new Vector3(3.6f, Upper + 0.8f, 7.55f), new Vector3(4.4f, Upper + 1.3f, 7.65f));
                monitor.tag = "monitor";
                // The hint sits at Upper + 1.5, 0.2 above the monitor's top at Upper + 1.3. It is
                // hidden here and later handed to ChairController as interactionHintCanvas.
                var hint = WorldCanvas(monitor.transform, "MonitorHint", new Vector3(4f, Upper + 1.5f, 7.5f), Quaternion.identity, new Vector2(100f, 20f), raycaster: false);
                Text(hint.transform, "Text", Vector2.zero, new Vector2(100f, 20f), "press_e_hint", 12f);
                hint.gameObject.SetActive(false);

                // Das Bild des Monitors: eine Kamera, die das Bildschirm-Canvas formatfüllend aufnimmt
                var screen = WorldCanvas(monitor.transform, "Screen", new Vector3(4f, Upper + 1.05f, 7.54f), Quaternion.Euler(0f, 180f, 0f), new Vector2(76f, 46f), raycaster: false);
                var feed = new GameObject("FeedCamera");
                feed.transform.SetParent(screen.transform, false);
                feed.transform.localPosition = new Vector3(0f, 0f, 60f); // vor dem Bildschirm, auf der Raumseite
                feed.AddComponent<Camera>();
                feed.AddComponent<CameraCanvasFramer>();

                // With yaw 0, the chair at z 5.5 faces +z toward the desk, which spans z 7.2 to
                // 7.8.
                Transform chairBase = Chair("DeskChair", root, new Vector3(4f, Upper, 5.5f), 0f, out Camera chairCamera);
                var desktop = Canvas("DesktopUI");
                Text(desktop.transform, "Title", new Vector2(0f, 400f), new Vector2(1000f, 80f), "desktop_title", 48f);
                var chair = chairBase.parent.gameObject.AddComponent<ChairController>();
                // BuildRecorder runs here, while this button is being created. Its UI under the
                // desktop therefore exists before the hover automator and the Animator loop below
                // collect buttons.
                Button(desktop.transform, "CloseButton", new Vector2(0f, -440f), new Vector2(360f, 64f), "close", BuildRecorder(desktop.transform, chair).OnExitUIClicked);
                desktop.gameObject.SetActive(false);
                new GameObject("ButtonHoverAutomator").AddComponent<ButtonHoverAutomator>().canvasTarget = desktop.transform;
                // Passing true includes inactive objects. Without it, nothing would be found,
                // because the desktop was deactivated two lines earlier.
                foreach (var button in desktop.GetComponentsInChildren<Button>(true)) button.gameObject.AddComponent<Animator>();

                // Built before the chair is wired, because the chair receives it as nextTrigger.
                var nextTrigger = GuideTrigger("Principle2Trigger3", "Principle2Tutorial3", new Vector3(2.5f, Upper, 4f), new Vector3(5.5f, Upper + 2f, 7.1f), false,
                    Path("Principle2c", new Vector3(3f, Upper, 4f)));
                chair.Set("chairCamera", chairCamera).Set("playerObj", player).Set("deskTransform", desk.transform)
                    .Set("grabScript", player.GetComponent<PlayerGrabAndShoot>()).Set("movementScript", player.GetComponent<PlayerController>())
                    .Set("playerHUD", hud).Set("nextTrigger", nextTrigger).Set("guideType", GuideType.MovingGuide)
                    .Set("pathWaypoints", Path("Desk", new Vector3(5.3f, Upper, 6f))).Set("desktopUI", desktop.gameObject)
                    .Set("interactionHintCanvas", hint.gameObject);
                chair.chairBase = chairBase;
                // Gives the camera's PlayerInteraction, added in BuildPlayer, the same
                // ChairController.
                camera.GetComponent<PlayerInteraction>().Set("chairController", chair);

                // Ein Schild, das sich zum Schreibtisch dreht, solange der Spieler davor steht (nicht, während er sitzt)
                var sign = Box("TurningSign", new Vector3(6.9f, Upper + 1f, 7.7f), new Vector3(7.9f, Upper + 1.6f, 7.8f));
                // The zone spans x 2.2 to 7.8 and z 4.5 to 7.1, which encloses the chair at (4,
                // 5.5).
                var zone = Zone("TurningSignZone", new Vector3(2.2f, Upper, 4.5f), new Vector3(7.8f, Upper + 2f, 7.1f));
                zone.AddComponent<TriggerRotation>().Set("objectToRotate", sign.transform).Set("chairController", chair);
            }

            // ---------- Dinge, die sich zum Spieler drehen ----------

            private void BuildFacingThings()
            {
                // Ein Schild in der Halle, das sich um die Hochachse zum Spieler dreht
                var hallSign = WorldCanvas(root, "HallSign", new Vector3(15f, 2.4f, 17f), Quaternion.identity, new Vector2(160f, 40f), raycaster: false);
                Text(hallSign.transform, "Text", Vector2.zero, new Vector2(160f, 40f), "hall_sign", 20f);
                hallSign.gameObject.AddComponent<Billboard>();

                // Das Namensschild über dem statischen Guide, im Theorieraum immer im Vordergrund
                var nameplate = WorldCanvas(root, "TheoryNameplate", StaticGuideSpot.position + new Vector3(0f, 1.6f, 0f), Quaternion.identity, new Vector2(120f, 30f), raycaster: false);
                nameplate.gameObject.AddComponent<Image>().raycastTarget = false;
                Text(nameplate.transform, "Text", Vector2.zero, new Vector2(120f, 30f), "theory_nameplate", 16f);
                // BillboardText goes on the nameplate; the overlay zone below spans the theory
                // room, x 2.1 to 7.9 and z -11.9 to -6.1.
                nameplate.gameObject.AddComponent<BillboardText>();
                Zone("TheoryOverlayZone", new Vector3(2.1f, Upper, -11.9f), new Vector3(7.9f, Upper + 3f, -6.1f)).AddComponent<BillboardOverlayZone>();

                // Die statischen Guides: ein Wirbel (Spine) folgt seinem Stellvertreter, wenn sich das Tier dreht
                foreach (var npc in Object.FindObjectsOfType<AnimalStaticNPC>(true))
                {
                    // The search above passes true, so inactive static guides are included, but
                    // only those created before this method runs. Spine and proxy are both
                    // children of the guide.
                    var spine = new GameObject("Spine").transform;
                    spine.SetParent(npc.transform, false);
                    var proxy = new GameObject("SpineProxy");
                    proxy.transform.SetParent(npc.transform, false);
                    proxy.AddComponent<SpineProxy>().Set("originalSpine", spine);
                }

                new GameObject("PointerRaycastDebug").AddComponent<PointerRaycastDebug>();
            }
        }
    }
}
