/*
 * Plays jobs 19 to 22 in the Tool scene. Each test builds its account with Arrive, whose progress
 * callback sets tutorial flags and positions, and InRoom1 supplies the shared start in room 1.
 * DiaryWith writes diary pages to the backend inside that callback, while the account's token is
 * still set. The tests then drive keys, mouse and UI clicks through Player and check both the
 * scene and the saved tool instance.
 */
using System.Collections.Generic;
using System.IO;
using ConsolePlayer;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 19-22 in der Szene "Tool": das Buch, die Säulen, das Tagebuch lesen, diktieren.</summary>
    public class DiaryTests : GameTest
    {
        /// <summary>Der Fortschritt bis in Raum 1 (das erste Prinzip erklärt), Spieler und Guide vor der Säule.</summary>
        private static void InRoom1(FullToolInstanceDto dto)
        {
            // Marks the intro tutorials and the first room as done so that the game starts in room
            // 1.
            dto.IntroductionFinished = dto.Introduction2Finished = dto.ShootTutorialFinished = dto.InputTutorialFinished = true;
            dto.FirstRoomFinished = dto.Principle1TutorialFinished = dto.Principle1CanvasActive = true;
            PlaceAt(dto, 5.5f, 3f, -3f);
            // The guide is placed at its own spot next to the player.
            dto.Guide.GuidePosition.Position = new SerializableVector3(5f, 3f, -1f);
        }

        /// <summary>Ein Tagebuch mit diesen Seiten auf dem Backend (der Spieler ist dafür schon angemeldet).</summary>
        private static void DiaryWith(params DiaryPage[] pages) =>
            Assert.NotNull(Frames.Await(() => ApiService.Instance.UpsertDiaryAsync(new Diary { Pages = new List<DiaryPage>(pages) })));

        /// <summary>
        /// Aims at the submit button and presses the left mouse button instead of using a UI click.
        /// </summary>
        private static void Submit(string column, string text)
        {
            Player.Type(column + "/Canvas/InputField", text);
            Player.Look(column + "/Canvas/SubmitButton");
            Player.Mouse(0);
        }

        [Fact]
        public void Job19_the_book_behind_the_glass_can_be_taken_once_a_problem_is_written_and_unlocks_the_diary()
        {
            Arrive("dana", InRoom1);
            // P does nothing while the diary is still locked.
            Player.Key(KeyCode.P);
            Assert.False(Active("DiaryCanvas"));
            Assert.True(Active("GlassWall"));

            // Writing a problem into column 1 removes the glass wall.
            Submit("Column1", "Unser Schulhof ist zu grau.");
            Assert.False(Active("GlassWall"));
            Player.Goto("DiaryBook");
            Player.Look("DiaryBook");
            // Taking the book with E hides it and sets DiaryUnlocked on the backend.
            Player.Key(KeyCode.E);
            Assert.False(Active("DiaryBook"));
            Assert.True(CurrentInstance().DiaryUnlocked);

            Player.Key(KeyCode.P);
            Assert.True(Active("DiaryCanvas"));
            // The diary shows the problem submitted above.
            Assert.Equal("Unser Schulhof ist zu grau.", Text("ProblemBlock/Content"));
            Player.Key(KeyCode.P);
            Assert.False(Active("DiaryCanvas"));
        }

        [Fact]
        public void Job20_after_the_third_principle_the_column_asks_for_the_question_saves_it_and_fires_the_next_trigger()
        {
            Arrive("emma", dto =>
            {
                InRoom1(dto);
                dto.Principle1Tutorial2Finished = dto.Principle1Tutorial3Finished = dto.DiaryUnlocked = true;
                dto.Principle2TutorialFinished = dto.Principle2Tutorial2Finished = dto.Principle2Tutorial3Finished = true;
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = true;
                PlaceAt(dto, -1.9f, 3f, 5f);
                // Runs inside the callback, where Arrive's token is set, so the page exists before
                // the game loads.
                DiaryWith(new DiaryPage { Problem = "Zu wenig Bäume" });
            });
            Assert.Equal(T("diary_column_heading_question"), Text("Column3/Canvas/Heading"));
            Submit("Column3", "Wie bringen wir Grün auf den Hof?");
            // The question lands on the existing first page, next to its problem.
            var page = CurrentInstance().Diary.Pages[0];
            Assert.Equal("Zu wenig Bäume", page.Problem);
            Assert.Equal("Wie bringen wir Grün auf den Hof?", page.Question);
            Assert.True(Active("Principle3Trigger3"));
            // After saving, the heading switches from asking for the question to done.
            Assert.Equal(T("diary_column_heading_done"), Text("Column3/Canvas/Heading"));
        }

        [Fact]
        public void Job21_the_diary_pages_through_its_entries_renames_a_collaborator_and_shows_the_map_tab()
        {
            Arrive("fred", dto =>
            {
                InRoom1(dto);
                dto.DiaryUnlocked = true;
                // Index 1 opens the second of two pages, shown as 2 / 2.
                dto.CurrentDiaryPageIndex = 1;
                dto.Collabs.Add(new Collab { Name = "Anna", MaterialName = "Red" });
                DiaryWith(new DiaryPage { Problem = "Erstes Problem", Question = "Erste Frage" }, new DiaryPage { Problem = "Zweites Problem" });
            });
            Player.Key(KeyCode.P);
            Assert.Equal(T("diary_entry_counter_label") + " 2 / 2", Text("DiaryCanvas/PageNumber"));
            Assert.Equal("Zweites Problem", Text("ProblemBlock/Content"));
            // The second page has no question, so its block is hidden.
            Assert.False(Active("QuestionBlock"));
            Player.Click("PreviousPage");
            Assert.Equal(T("diary_entry_counter_label") + " 1 / 2", Text("DiaryCanvas/PageNumber"));
            Assert.Equal("Erste Frage", Text("QuestionBlock/Content"));
            Player.Click("NextPage");
            Assert.Equal("Zweites Problem", Text("ProblemBlock/Content"));

            Player.Click("TabCollabs");
            Assert.True(Active("PanelCollabs") && !Active("PanelText"));
            Assert.Equal(T("diary_created_clones"), Text("DiaryCanvas/PageNumber"));
            // Clicking a clone's name opens the rename prompt.
            Player.Click("CloneLeftPage/DiaryCloneEntry(Clone)/Name");
            Player.Type("CollabRenamePromptCanvas/Panel/Dialog/NameInputField", "Anni");
            Player.Click("CollabRenamePromptCanvas/Panel/Dialog/ConfirmButton");
            Assert.Equal("Anni", Text("CloneLeftPage/DiaryCloneEntry(Clone)/Name"));
            // The new name is saved on the backend as well.
            Assert.Equal("Anni", Assert.Single(CurrentInstance().Collabs).Name);
            Player.Click("TabMap");
            Assert.Equal(T("diary_map_title"), Text("DiaryCanvas/PageNumber"));
            // No map exists yet, so the map tab shows its empty hint.
            Assert.True(Active("PanelMap/EmptyHint"));
        }

        [Fact]
        public void Job22_a_dictated_entry_is_recorded_transcribed_played_and_saved_to_the_diary_with_its_wav()
        {
            Arrive("gina", dto =>
            {
                InRoom1(dto);
                dto.Principle1Tutorial2Finished = dto.Principle1Tutorial3Finished = dto.DiaryUnlocked = true;
                dto.Principle2TutorialFinished = dto.Principle2Tutorial2Finished = dto.Principle2CanvasActive = true;
                PlaceAt(dto, 4f, 3f, 3.5f);
            });
            // The player sits down at the chair first, and the wait lets that finish before the
            // monitor is used.
            Player.Look("DeskChair");
            Player.Key(KeyCode.E);
            Player.Wait(0.6f);
            Player.Look("Monitor");
            Player.Key(KeyCode.E);
            Assert.True(Active("AudioRecorder"));

            Player.Click("RecordButton");
            Player.Wait(1.5f);
            Player.Click("StopButton");
            string text = Player.Get<TMP_InputField>("EntryField").text;
            // The transcription text is filled into the entry field when recording stops.
            Assert.StartsWith("Platzhalter-Transkription von 1,", text);
            Player.Click("PlayButton");
            Assert.True(Player.Get<AudioSource>("AudioRecorder").isPlaying);
            Player.Click("SaveButton");
            Assert.True(Active("AudioRecorder/Feedback"));

            var page = CurrentInstance().Diary.Pages[0];
            Assert.Equal(text, page.ContextAudioContent);
            // The file lies under the persistent data path, which Frames.Fresh pointed at a
            // temporary folder.
            byte[] wav = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, page.AudioFileName));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            // The threshold is 44 + 44100 * 2 = 88244 bytes, and the 1.5 s recording must exceed
            // it.
            Assert.True(wav.Length > 44 + 44100 * 2); // mehr als eine Sekunde Ton
        }
    }
}
