/*
 * Builds the first room's diary column and the glass showcase with the book, the full-screen diary
 * with three tabs, and the desk recorder that dictates entries through Whisper. BuildDiaryRoom
 * gets a DiaryEntryManager from Column and then adds the unlock settings for the glass wall,
 * tutorial and guide path to it. The string keys it sets, "glass wall" and "Principle1Tutorial2",
 * are the same strings passed to Entry, so the two sides must be kept identical. BuildDiary reads
 * components from the shared player and camera, so it can only run after BuildPlayer has attached
 * PlayerController and PlayerInteraction. BuildRecorder takes the desktop panel and the chair from
 * its caller and returns the wired AudioRecorderUI.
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
        private sealed partial class World
        {
            // ---------- Raum 1: die Säule für das Problem, die Vitrine mit Glaswand und Buch ----------

            private void BuildDiaryRoom()
            {
                // Die Säule schaltet mit dem ersten Problem das Tagebuch frei: Glaswand runter, der Guide erklärt
                var column = Column("Column1", new Vector3(7.2f, Upper, -4.5f), -90f);
                // Column returns the DiaryEntryManager, so these Set calls add the unlock settings
                // after the input wiring done in Column. The key "glass wall" must match the Entry
                // name used a few lines below.
                column.Set("diaryUnlockGlassWallKey", "glass wall").Set("diaryUnlockTutorialKey", "Principle1Tutorial2")
                    .Set("diaryUnlockGuideType", GuideType.MovingGuide).Set("diaryUnlockGuideWaypoints", Path("Diary", new Vector3(5.5f, Upper, -3.5f)));

                // The showcase footprint is x 2.3–2.9 and z 0.5–1.1, and its top is at Upper +
                // 0.8, where the book rests.
                Box("Showcase", new Vector3(2.3f, Upper, 0.5f), new Vector3(2.9f, Upper + 0.8f, 1.1f));
                // The glass wall lies at z 0.2–0.3, just south of the showcase front at z 0.5. It
                // is 2 m high and 1.1 m wide, so it covers the 0.6 m case.
                Entry("glass wall", Box("GlassWall", new Vector3(2.1f, Upper, 0.2f), new Vector3(3.2f, Upper + 2f, 0.3f)), true, null, new[] { "Principle1Tutorial2" });
                // The book is 0.3 × 0.05 × 0.3 and sits on the showcase top, centred in its
                // footprint (x 2.6, z 0.8).
                var book = Box("DiaryBook", new Vector3(2.45f, Upper + 0.8f, 0.65f), new Vector3(2.75f, Upper + 0.85f, 0.95f));
                // With this tag, PlayerInteraction shows the "press E" hint when the player looks
                // at the book.
                book.tag = InteractTag;
                book.AddComponent<Rigidbody>();
                book.AddComponent<DiaryBookPickup>().Set("pickupGuideType", GuideType.MovingGuide)
                    .Set("pickupGuideWaypoints", Path("DiaryBook", new Vector3(3.8f, Upper, -1.2f)))
                    .Set("skipPickupTutorialIfTutorialFinished", "Principle3Tutorial2").Set("hideAfterPickup", true);
                // The diary entry is registered with the book object, which is also the object
                // that DiaryBookPickup can hide after pickup.
                Entry("diary", book, true, null, new[] { "Principle1Tutorial3" });
            }

            /// <summary>Eine Säule mit Eingabe: Überschrift, Aufforderung, Eingabefeld, Abschicken (DiaryEntryManager).</summary>
            private DiaryEntryManager Column(string name, Vector3 floorPoint, float yaw)
            {
                // The pillar is a box 0.6 m square and 1.2 m high, centred on floorPoint.
                var pillar = Box(name, floorPoint - new Vector3(0.3f, 0f, 0.3f), floorPoint + new Vector3(0.3f, 1.2f, 0.3f));
                Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
                // The canvas sits 1.5 m up and 0.35 m along the facing direction, just past the
                // pillar's 0.3 m half-width, so it floats in front of the pillar. For Column1 (yaw
                // −90) the facing direction is (−1, 0, 0), which puts the canvas at (6.85, Upper +
                // 1.5, −4.5).
                var canvas = WorldCanvas(pillar.transform, "Canvas", floorPoint + Vector3.up * 1.5f + facing * Vector3.forward * 0.35f, facing, new Vector2(120f, 80f));
                var heading = Text(canvas.transform, "Heading", new Vector2(0f, 30f), new Vector2(110f, 16f), null, 12f);
                var prompt = Text(canvas.transform, "Prompt", new Vector2(0f, 12f), new Vector2(110f, 16f), null, 8f);
                var field = InputField(canvas.transform, "InputField", new Vector2(0f, -10f), new Vector2(110f, 20f), "diary_column_placeholder");
                var entries = pillar.AddComponent<DiaryEntryManager>().Set("inputField", field).Set("promptText", prompt).Set("headingText", heading)
                    .Set("tutorialToggleKey", "Principle3Tutorial2");
                // The submit button is created after the manager so that it can bind to the
                // manager's method.
                Button(canvas.transform, "SubmitButton", new Vector2(0f, -32f), new Vector2(60f, 16f), "diary_column_submit", entries.OnSubmitQuestionOrProblemInput);
                return entries;
            }

            // ---------- Das Tagebuch (P): Seiten, Lesezeichen für Klone und Karte ----------

            private void BuildDiary()
            {
                var canvas = Canvas("DiaryCanvas");
                Transform book = canvas.transform;
                var manager = new GameObject("DiaryManager").AddComponent<DiaryManager>(); // wacht, auch wenn das Buch zu ist
                var title = Text(book, "PageNumber", new Vector2(0f, -470f), new Vector2(800f, 50f), null, 28f);

                // Each pair is a button object name and a localisation key.
                var tabs = new[] { ("TabText", "diary_tab_text"), ("TabCollabs", "diary_tab_collabs"), ("TabMap", "diary_tab_map") };
                var tabButtons = new Button[3];
                for (int i = 0; i < 3; i++)
                {
                    // The copy is needed because all lambdas would otherwise share the loop
                    // variable and receive 3 once the loop ends.
                    int tab = i;
                    // The tabs sit at x −400, 0 and 400.
                    tabButtons[i] = Button(book, tabs[i].Item1, new Vector2(-400f + 400f * i, 470f), new Vector2(300f, 60f), tabs[i].Item2, () => manager.SwitchToTab(tab));
                }

                // Reiter 1: die Einträge, auf zwei Seiten verteilt
                var text = CreateRect(book, "PanelText", Vector2.zero, new Vector2(1600f, 800f));
                var left = CreateRect(text, "LeftPage", new Vector2(-420f, 0f), new Vector2(700f, 600f));
                left.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 20f;
                var right = CreateRect(text, "RightPage", new Vector2(420f, 0f), new Vector2(700f, 600f));
                right.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 20f;
                Button(text, "PreviousPage", new Vector2(-700f, -360f), new Vector2(120f, 60f), "diary_previous", manager.FlipPrevious);
                Button(text, "NextPage", new Vector2(700f, -360f), new Vector2(120f, 60f), "diary_next", manager.FlipNext);

                // Reiter 2: die Klone; Reiter 3: die Karte
                var collabs = CreateRect(book, "PanelCollabs", Vector2.zero, new Vector2(1600f, 800f));
                var cloneLeft = CreateRect(collabs, "CloneLeftPage", new Vector2(-420f, 0f), new Vector2(700f, 600f));
                cloneLeft.gameObject.AddComponent<VerticalLayoutGroup>();
                var cloneRight = CreateRect(collabs, "CloneRightPage", new Vector2(420f, 0f), new Vector2(700f, 600f));
                cloneRight.gameObject.AddComponent<VerticalLayoutGroup>();
                var map = CreateRect(book, "PanelMap", Vector2.zero, new Vector2(1600f, 800f));
                map.gameObject.AddComponent<DiaryMapView>();

                var prefabs = new GameObject("DiaryPrefabs");
                prefabs.SetActive(false);
                var cloneEntry = CreateRect(prefabs.transform, "DiaryCloneEntry", Vector2.zero, new Vector2(600f, 60f));
                CreateRect(cloneEntry, "Portrait", Vector2.zero, new Vector2(25f, 25f)).gameObject.AddComponent<RawImage>();
                Text(cloneEntry, "Name", new Vector2(60f, 0f), new Vector2(400f, 50f), null, 28f).alignment = TextAlignmentOptions.MidlineLeft;

                // The three entry blocks are all created on the left page. tabButtons[0..2] follow
                // the order of the tabs array, which is Text, Collabs, Map.
                manager.Set("playerController", player.GetComponent<PlayerController>()).Set("playerInteraction", camera.GetComponent<PlayerInteraction>())
                    .Set("leftPageContainer", left).Set("rightPageContainer", right)
                    .Set("problemBlock", Block(left, "ProblemBlock")).Set("questionBlock", Block(left, "QuestionBlock")).Set("contextBlock", Block(left, "ContextBlock"))
                    .Set("pageNumberText", title).Set("diaryCanvasObject", canvas.gameObject)
                    .Set("panelTextContent", text.gameObject).Set("panelCollabsContent", collabs.gameObject).Set("panelMapContent", map.gameObject)
                    .Set("tabButtonText", tabButtons[0]).Set("tabButtonCollabs", tabButtons[1]).Set("tabButtonMap", tabButtons[2])
                    .Set("diaryCloneEntryPrefab", cloneEntry.gameObject).Set("cloneLeftPageContainer", cloneLeft).Set("cloneRightPageContainer", cloneRight);
                // The canvas is hidden only after all references have been passed to the manager.
                // DiaryManager lives on its own object, so it is not disabled along with the
                // canvas.
                canvas.gameObject.SetActive(false);
            }

            /// <summary>
            /// Builds one entry block with a date line at y 70 above a content area at y −20, both
            /// inside a 680 × 180 rect. The block starts hidden.
            /// </summary>
            private static DiaryManager.DiaryUIBlock Block(Transform page, string name)
            {
                var block = CreateRect(page, name, Vector2.zero, new Vector2(680f, 180f));
                var date = Text(block, "Date", new Vector2(0f, 70f), new Vector2(660f, 30f), null, 22f);
                var content = Text(block, "Content", new Vector2(0f, -20f), new Vector2(660f, 140f), null, 28f);
                block.gameObject.SetActive(false);
                return new DiaryManager.DiaryUIBlock { container = block.gameObject, dateText = date, contentText = content };
            }

            // ---------- Am Schreibtisch: diktieren (Mikrofon, Whisper) ----------

            /// <summary>Der Rekorder auf der Desktop-UI: Aufnahme, Stopp, Abspielen, Speichern ins Tagebuch; "Schließen" verlässt die UI.</summary>
            private AudioRecorderUI BuildRecorder(Transform desktop, ChairController chair)
            {
                var panel = CreateRect(desktop, "AudioRecorder", new Vector2(0f, 0f), new Vector2(1200f, 600f));
                // This AudioSource has playOnAwake off, so nothing plays until the Play button is
                // pressed.
                panel.gameObject.AddComponent<AudioSource>().playOnAwake = false;
                var whisper = panel.gameObject.AddComponent<Whisper.WhisperManager>();
                // DiaryWhisperService gets the WhisperManager from the same panel object.
                panel.gameObject.AddComponent<DiaryWhisperService>().Set("whisperManager", whisper);
                var recorder = panel.gameObject.AddComponent<AudioRecorderUI>();
                recorder.timerText = Text(panel, "Timer", new Vector2(0f, 240f), new Vector2(300f, 60f), null, 40f);
                recorder.diaryInputField = InputField(panel, "EntryField", new Vector2(0f, 100f), new Vector2(1100f, 120f), "audio_entry_placeholder");
                // These names and keys correspond by index to the actions array on the next line.
                // Reordering one array without the other would bind a button to the wrong handler.
                var buttons = new[] { ("RecordButton", "audio_record"), ("StopButton", "audio_stop"), ("PlayButton", "audio_play"), ("SaveButton", "audio_save") };
                var actions = new UnityEngine.Events.UnityAction[] { recorder.OnRecordPressed, recorder.OnStopPressed, recorder.OnPlayPressed, recorder.OnSavePressed };
                var images = new Image[4];
                // The buttons sit at x −450, −150, 150 and 450. The cast requires each button's
                // targetGraphic to be an Image; any other graphic would throw
                // InvalidCastException.
                for (int i = 0; i < 4; i++)
                    images[i] = (Image)Button(panel, buttons[i].Item1, new Vector2(-450f + 300f * i, -60f), new Vector2(260f, 64f), buttons[i].Item2, actions[i]).targetGraphic;
                recorder.recordButton = images[0];
                recorder.stopButton = images[1];
                recorder.playButton = images[2];
                recorder.saveButton = images[3];
                var feedback = Text(panel, "Feedback", new Vector2(0f, -180f), new Vector2(800f, 50f), null, 30f);
                // The feedback text starts hidden.
                feedback.gameObject.SetActive(false);
                return recorder.Set("feedbackText", feedback).Set("savedMessageKey", Localized("audio_saved")).Set("chairController", chair);
            }
        }
    }
}
