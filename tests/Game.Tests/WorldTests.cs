/*
 * Plays through the world scene step by step with a simulated player and checks positions, active
 * objects, saved progress flags and log lines. Most tests start with Arrive, whose callback sets
 * progress flags, guide state and the player position in the arrival data so the world begins at a
 * chosen point. The first test instead starts through test-session inspector values. Actions are
 * held keys, mouse clicks, looks and walks to named objects, and results are read right after each
 * step, so later steps depend on earlier ones. Saved progress is read through CurrentInstance, and
 * effects with no visible state are checked in the captured log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ConsolePlayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 9-18 in der Szene "Tool" aus play/: ankommen, gehen, Tutorials, der Guide, Türen und Schlüssel, Prinzipien, Werfen, Schreibtisch, was sich zum Spieler dreht, Bildschirmfoto.</summary>
    public class WorldTests : GameTest
    {
        [Fact]
        public void Job9_a_test_case_arrives_with_the_player_the_guide_and_the_world_where_its_progress_left_them()
        {
            Register("tess");
            // The test session is configured through inspector fields: an active flag, login data,
            // a test case and a guide choice.
            StartGame(inspector: t => t.Set("isActive", true).Set("testUsername", "tess").Set("testPassword", "geheim1")
                .Set("testCase", TestSessionManager.TestCase.Case3_AtPrinciple3_DiaryTaken).Set("testGuide", GuideEnum.Horse));
            // The session must log that the chosen case was set up before the login. Then the tool
            // scene and its instance manager must be ready, and one more second passes before
            // positions are read.
            Assert.True(Player.WaitUntil(() => Logged("Test-Session 'Case3_AtPrinciple3_DiaryTaken' initialisiert")));
            LogIn("tess");
            Assert.True(Player.WaitUntil(() => Scene == "Tool" && ToolInstanceManager.IsReady));
            Player.Wait(1f);

            // The case must put the player and the horse guide at fixed points within 0.1, show
            // only the horse guide with its mark, and open only the principles and the door the
            // assertions list, with no key in the scene.
            Assert.True(Vector3.Distance(new Vector3(-0.67f, 2.99f, -2.7f), Player.Require("Player").transform.position) < 0.1f);
            Assert.True(Active("Horse") && !Active("Tiger"));
            Assert.True(Vector3.Distance(new Vector3(-1.9f, 3f, 6.26f), Player.Require("Horse").transform.position) < 0.1f);
            Assert.True(Active("HorseStatic"));
            Assert.True(Active("ExclamationMark(Clone)"));
            Assert.True(Active("Principle1") && Active("Principle3") && !Active("Principle4"));
            Assert.True(Active("Door13") && !Active("Door12") && !Active("Door23") && !Active("DoorFirst"));
            Assert.False(Active("Key"));
        }

        [Fact]
        public void Job10_the_player_walks_and_docks_at_a_canvas_until_escape()
        {
            Arrive("walt", dto => dto.IntroductionFinished = dto.Introduction2Finished = dto.ShootTutorialFinished = true);
            var player = Player.Require("Player").transform;
            Vector3 start = player.position;
            // S is held for 0.5 s, and the resulting step must raise z by more than 1.
            Player.Key(KeyCode.S, 0.5f);
            Assert.True(player.position.z - start.z > 1f); // er schaut nach Süden (-z) und geht zurück

            // Docking needs the player at the canvas and looking at it, which shows the hint. E
            // then snaps the player onto the stand point within 0.01 and hands control to the UI.
            Assert.True(Player.Goto("InputTutorial"));
            Assert.True(Player.Look("InputTutorial"));
            Assert.True(Active("InputTutorial/DockHint"));
            Player.Key(KeyCode.E);
            Assert.True(Vector3.Distance(Player.Require("InputStandPoint").transform.position, player.position) < 0.01f);
            Assert.False(player.GetComponent<PlayerController>().enabled);
            Assert.False(Active("PlayerHUD"));
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Escape undoes each of the three docking states.
            Player.Key(KeyCode.Escape);
            Assert.True(player.GetComponent<PlayerController>().enabled);
            Assert.True(Active("PlayerHUD"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void Job11_the_welcome_is_told_step_by_step_the_typing_exercise_checks_the_word_and_both_are_saved()
        {
            // Only the welcome is left unfinished, so its tutorial starts on arrival.
            Arrive("ines", dto => dto.Introduction2Finished = dto.ShootTutorialFinished = true);
            Assert.True(Player.WaitUntil(() => Active("TutorialCanvas") && Title == "Willkommen!"));
            Player.Key(KeyCode.Space); // ganzer Text sofort
            Assert.StartsWith("Hallo, ich bin dein Guide.", Text("TutorialCanvas/DialogueAnchor/DialogBox/Body"));
            Player.Key(KeyCode.Space); // nächster Schritt
            Assert.Equal("Steuerung", Title);
            // Skipping the rest must close the tutorial, enable the next trigger and save the
            // flag.
            SkipTutorial();
            Assert.False(Active("TutorialCanvas"));
            Assert.True(Active("StartTrigger2"));
            Assert.True(CurrentInstance().IntroductionFinished);

            // The confirm button is clicked by looking at it. A different word keeps the exercise
            // open, and the second entry, padded with spaces, must be accepted.
            Player.Type("InputTutorial/InputField", "verstehe");
            Player.Goto("InputTutorial");
            Player.Look("InputTutorial/ConfirmButton");
            Player.Mouse(0);
            Assert.True(Active("InputTutorial"));
            Player.Type("InputTutorial/InputField", " Verstanden ");
            Player.Mouse(0);
            // Acceptance hides the exercise, shows the first room tutorial and saves the flag.
            Assert.False(Active("InputTutorial"));
            Assert.True(Active("FirstRoomTutorial"));
            Assert.True(CurrentInstance().InputTutorialFinished);
        }

        [Fact]
        public void Job12_the_guide_walks_to_its_spot_waits_with_a_mark_and_talks_on_E()
        {
            Arrive("gus", dto => dto.IntroductionFinished = true);
            // After the welcome, the second start trigger sends the guide to its waypoint. There
            // it must show the mark within 0.7 of the waypoint and record which tutorial is
            // pending.
            Assert.True(Player.Goto("StartTrigger2"));
            Assert.True(Player.WaitUntil(() => Active("ExclamationMark(Clone)")));
            Assert.True(Vector3.Distance(Player.Require("Intro2_0").transform.position, Player.Require("Tiger").transform.position) < 0.7f);
            var waiting = CurrentInstance().Guide;
            Assert.True(waiting.IsWaitingForInteraction);
            Assert.Equal("Introduction2", waiting.PendingTutorialKey);

            // Talking removes the mark and starts the pending tutorial, and skipping it clears the
            // waiting state.
            TalkTo("Tiger");
            Assert.False(Active("ExclamationMark(Clone)"));
            Assert.Equal("Nächste Station", Title);
            SkipTutorial();
            Assert.True(Active("extendedTrigger"));
            Assert.False(CurrentInstance().Guide.IsWaitingForInteraction);
        }

        [Fact]
        public void Job12_a_near_waypoint_behind_the_guide_is_walked_to_after_turning_not_skipped()
        {
            Arrive("olga", dto => dto.IntroductionFinished = true);
            var tiger = Player.Require("Tiger").transform;
            // A spot 2.4 units away, at 160° from the guide's forward, lies close and nearly
            // behind it. The guide must still end within 0.7 of the spot.
            var spot = new GameObject("BehindSpot").transform;
            spot.position = tiger.position + Quaternion.Euler(0f, 160f, 0f) * tiger.forward * 2.4f;
            // The guide is started through Engine.Run with just this waypoint and the same
            // tutorial key.
            Engine.Run(() => GuideManager.Instance.StartGuide(GuideType.MovingGuide, new List<Transform> { spot }, "Introduction2"));
            Assert.True(Player.WaitUntil(() => Active("ExclamationMark(Clone)")));
            Assert.True(Vector3.Distance(spot.position, tiger.position) < 0.7f);
        }

        [Fact]
        public void Job12_the_static_guide_turns_to_the_player_and_explains_the_theory_room()
        {
            Arrive("stan", dto =>
            {
                dto.IntroductionFinished = dto.Introduction2Finished = dto.ShootTutorialFinished = dto.InputTutorialFinished = true;
                dto.FirstRoomFinished = dto.Principle1TutorialFinished = dto.Principle1CanvasActive = true;
                PlaceAt(dto, 6f, 3f, -4f);
            });
            // Entering the theory room starts its tutorial. After 1.2 s the static guide must face
            // the player within 5°, comparing its forward with the direction to the player
            // flattened to y = 0.
            Assert.True(Player.Goto("TheoryRoomTrigger"));
            Assert.True(Player.WaitUntil(() => TutorialManager.IsTutorialActive));
            Assert.Equal("Der Theorieraum", Title);
            Player.Wait(1.2f);
            Vector3 toPlayer = Player.Require("Player").transform.position - Player.Require("TigerStatic").transform.position;
            Assert.True(Vector3.Angle(Player.Require("TigerStatic").transform.forward, new Vector3(toPlayer.x, 0f, toPlayer.z)) < 5f);
            SkipTutorial();
            // Skipping must save the flag in the session data.
            Assert.True(ToolSessionData.Instance.TheoryRoomTutorialFinished);
        }

        [Fact]
        public void Job13_the_key_door_stays_shut_until_the_key_is_picked_up_then_opens_and_uses_it()
        {
            // With the three principle 3 tutorials done and the player near the door, the key is
            // still in the scene.
            Arrive("kai", dto =>
            {
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle3Tutorial3Finished = true;
                PlaceAt(dto, -2.5f, 3f, 4.5f);
            });
            Assert.True(Active("Key"));
            Player.Goto("Door34");
            Player.Look("Door34");
            // Using the door without the key must leave it in place.
            Player.Key(KeyCode.E);
            Assert.True(Active("Door34"));

            Player.Goto("Key");
            Player.Look("Key");
            // Picking up the key saves it as picked up.
            Player.Key(KeyCode.E);
            Assert.True(CurrentInstance().Principle3KeyPickedUp);

            Player.Goto("Door34");
            Player.Look("Door34");
            // Now the door opens, the key object is gone from the scene and the principle 4
            // trigger appears.
            Player.Key(KeyCode.E);
            Assert.False(Active("Door34"));
            Assert.Null(Player.Find("Key"));
            Assert.True(Active("Principle4Trigger"));
        }

        [Fact]
        public void Job14_a_principle_canvas_shows_its_slides_and_a_talk_stops_when_left_and_is_saved_when_heard()
        {
            Arrive("pia", dto =>
            {
                dto.FirstRoomFinished = dto.Principle1TutorialFinished = dto.Principle1CanvasActive = dto.TheoryRoomTutorialFinished = true;
                PlaceAt(dto, 6f, 3f, -4f);
            });
            // The slide shows its preview sprite until the canvas is used, then the full slide,
            // and the theory flag is saved at once.
            var slide = Player.Get<Image>("Principle1/Canvas/Slide");
            Assert.Equal("Principle_1_Preview", slide.sprite.name);
            Player.Look("Principle1/Canvas");
            Player.Key(KeyCode.E);
            Assert.Equal("Principle_1", slide.sprite.name);
            Assert.True(CurrentInstance().Principle1TheoryFinished);

            // The talk plays while the player stands within 0.5 of the station. Walking away for
            // 1.2 s must stop it unsaved, and returning lets it play out until the backend update
            // is logged and the flag is set.
            var talk = Player.Get<AudioSource>("TheoryStation_PJBLOverview");
            Assert.True(Player.Goto("TheoryStation_PJBLOverview", 0.5f));
            Assert.True(talk.isPlaying);
            Player.Key(KeyCode.S, 1.2f);
            Assert.False(talk.isPlaying);
            Assert.False(CurrentInstance().PJBLOverviewTutorialFinished);

            Assert.True(Player.Goto("TheoryStation_PJBLOverview", 0.5f));
            Assert.True(Player.WaitUntil(() => Logged("Backend-Update erfolgreich für PJBLOverview")));
            Assert.True(CurrentInstance().PJBLOverviewTutorialFinished);
        }

        [Fact]
        public void Job14_the_theory_warning_ends_once_though_space_is_pressed_while_it_still_shows()
        {
            Arrive("wendy", dto =>
            {
                dto.FirstRoomFinished = dto.Principle1TutorialFinished = dto.Principle1CanvasActive = dto.TheoryRoomTutorialFinished = true;
                PlaceAt(dto, 6f, 3f, -4f);
            });
            Assert.True(Player.Goto("TheoryStation_PJBLOverview", 0.5f));
            // Stepping back for 0.75 s puts the player in the warning band.
            Player.Key(KeyCode.S, 0.75f);
            Assert.True(Player.WaitUntil(() => TutorialManager.IsTutorialActive, 1f)); // die Warnung zwischen 2,5 und 4 m
            Player.Key(KeyCode.Space);
            Player.Key(KeyCode.Space); // beendet sie; sie bleibt noch 1 s stehen
            Player.Key(KeyCode.Space);
            // Three Space presses must produce exactly one end entry for the warning in the
            // captured log, which is read under its lock.
            lock (log) Assert.Single(log, l => l.Contains("Beende Tutorial: TheoryWarning"));
        }

        [Fact]
        public void Job15_a_ball_thrown_at_the_target_ends_the_shoot_tutorial_and_one_thrown_out_comes_back()
        {
            // The player starts by the balls with the shoot tutorial still due, so the input
            // exercise is not yet shown.
            Arrive("bert", dto =>
            {
                dto.IntroductionFinished = dto.Introduction2Finished = true;
                PlaceAt(dto, 12.5f, 0f, 12f);
            });
            Assert.False(Active("InputTutorial"));
            Player.Look("Ball1");
            Player.Key(KeyCode.E);
            Assert.False(Player.Get<Rigidbody>("Ball1").useGravity); // getragen
            // A throw at the target must end the shoot tutorial: the input exercise appears, the
            // target hides and the flag is saved.
            Player.Look("ShootTarget");
            Player.Mouse(0);
            Assert.True(Player.WaitUntil(() => Active("InputTutorial")));
            Assert.False(Active("ShootTarget"));
            Assert.True(CurrentInstance().ShootTutorialFinished);

            // A second ball thrown toward the sign leaves the play area. Once that is logged, the
            // ball must be back within 0.1 of where it started.
            var ball = Player.Require("Ball2").transform;
            Vector3 start = ball.position;
            Player.Look("Ball2");
            Player.Key(KeyCode.E);
            Player.Look("HallSign");
            Player.Mouse(0);
            Assert.True(Player.WaitUntil(() => Logged("'Ball2' hat den Spielbereich verlassen")));
            Assert.True(Vector3.Distance(start, ball.position) < 0.1f);
        }

        [Fact]
        public void Job15_a_hit_while_the_guide_still_explains_ends_the_shoot_tutorial_for_good()
        {
            Arrive("hank", dto =>
            {
                dto.IntroductionFinished = dto.Introduction2Finished = true;
                PlaceAt(dto, 12.8f, 0f, 9.7f); // im extendedTrigger: er feuert beim Ankommen, nicht erst im Gespräch
                dto.Guide.GuidePosition.Position = new SerializableVector3(11.5f, 0f, 9f); // wartet an der Wurfstation
                dto.Guide.IsWaitingForInteraction = true;
                dto.Guide.PendingTutorialKey = "ShootTutorial";
            });
            // Talking starts the pending shoot tutorial, and the hit comes while it is still
            // running.
            TalkTo("Tiger");
            Player.Look("Ball1");
            Player.Key(KeyCode.E);
            Player.Look("ShootTarget");
            Player.Mouse(0);
            // The hit must end the tutorial and stop its audio. Eight more seconds pass to check
            // that no later step of it is logged.
            Assert.True(Player.WaitUntil(() => !TutorialManager.IsTutorialActive));
            Assert.False(Player.Get<AudioSource>("TutorialManager").isPlaying);
            Player.Wait(8f);
            Assert.False(Logged("Alle Schritte beendet")); // kein späterer Schritt des beendeten Tutorials
        }

        [Fact]
        public void Job16_at_the_desk_the_player_sits_opens_the_desktop_from_the_monitor_and_stands_up()
        {
            Arrive("dirk", dto =>
            {
                dto.Principle1Tutorial3Finished = dto.Principle2TutorialFinished = dto.Principle2CanvasActive = true;
                PlaceAt(dto, 4f, 3f, 3.5f);
                dto.Guide.GuidePosition.Position = new SerializableVector3(6.5f, 3f, 5f); // wo Principle2Tutorial ihn ließ
            });
            // Sitting hides the player and makes the chair camera the main camera. The guide's
            // tutorial then starts, and skipping it saves its flag.
            Player.Look("DeskChair");
            Player.Key(KeyCode.E);
            Assert.False(Active("Player"));
            Assert.Same(Player.Get<Camera>("ChairCamera"), Camera.main);
            Assert.True(Player.WaitUntil(() => TutorialManager.IsTutorialActive)); // der Guide kommt und erklärt im Sitzen
            SkipTutorial();
            Assert.True(CurrentInstance().Principle2Tutorial2Finished);

            // Looking at the monitor shows its hint, and E opens the desktop and hides the HUD.
            // Hovering the close button must set the animator's makeBigger bool before the button
            // is clicked.
            Player.Look("Monitor");
            Assert.True(Active("MonitorHint"));
            Player.Key(KeyCode.E);
            Assert.True(Active("DesktopUI"));
            Assert.False(Active("PlayerHUD"));
            Player.Hover("DesktopUI/CloseButton");
            Assert.True(Player.Get<Animator>("DesktopUI/CloseButton").GetBool("makeBigger"));
            Player.Click("DesktopUI/CloseButton");
            Assert.False(Active("DesktopUI"));

            // Using the turning sign stands the player up and enables the next trigger.
            Player.Look("TurningSign");
            Player.Key(KeyCode.E);
            Assert.True(Active("Player"));
            Assert.True(Active("Principle2Trigger3"));
        }

        [Fact]
        public void Job16_the_practice_chair_opens_its_desktop_and_standing_up_ends_the_desktop_tutorial()
        {
            Arrive("tina", dto => { dto.IntroductionFinished = true; PlaceAt(dto, 18f, 0f, 15f); });
            // The second E, 0.6 s after sitting down, opens the practice desktop. Its stand-up
            // button must bring the player back, hide the practice desk and save the flag.
            Player.Look("TutorialChair");
            Player.Key(KeyCode.E);
            Player.Wait(0.6f);
            Player.Key(KeyCode.E);
            Assert.True(Active("TutorialDesktopUI"));
            Player.Click("TutorialDesktopUI/StandUpButton");
            Assert.True(Active("Player"));
            Assert.False(Active("TutorialDesk"));
            Assert.True(CurrentInstance().DesktopTutorialFinished);
        }

        [Fact]
        public void Job17_signs_and_nameplates_turn_toward_the_player_as_it_moves()
        {
            Arrive("finn", dto => dto.IntroductionFinished = true);
            var sign = Player.Require("HallSign").transform;
            var nameplate = Player.Require("TheoryNameplate").transform;
            var view = Camera.main.transform;
            // After each strafe, the sign's forward must point from the camera to the sign with y
            // dropped, and the nameplate must share the camera's forward, both within 1°.
            foreach (KeyCode key in new[] { KeyCode.D, KeyCode.A })
            {
                Player.Key(key, 0.6f);
                Vector3 away = sign.position - view.position;
                away.y = 0f;
                Assert.True(Vector3.Angle(sign.forward, away) < 1f);
                Assert.True(Vector3.Angle(nameplate.forward, view.forward) < 1f);
            }
            // The player must not be counted inside the overlay zone during this walk.
            Assert.False(BillboardOverlayZone.PlayerInside);
        }

        [Fact]
        public void Job18_U_writes_a_png_of_the_screen()
        {
            Arrive("ute", dto => dto.IntroductionFinished = true);
            // U must write exactly one PNG file to the Screenshots folder under the persistent
            // data path.
            Player.Key(KeyCode.U);
            string file = Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(Application.persistentDataPath, "Screenshots"), "*.png"));
            byte[] png = System.IO.File.ReadAllBytes(file);
            // The first four bytes are the start of the PNG signature. Bytes 16–19 and 20–23 are
            // the big-endian width and height from the IHDR chunk, so 1920 must read as 0x00000780
            // (bytes 0, 0, 7, 128).
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Equal(1920, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
            Assert.Equal(1080, png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
        }
    }
}
