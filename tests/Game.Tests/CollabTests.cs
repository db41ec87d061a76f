/*
 * Plays job 23 end to end: a player placed in room 4 picks blue at the collab station and names
 * the clone. The test checks the backend record and the clone's nameplate, material and spawn
 * position. It then logs in again through LogInAgain and checks that the clone is rebuilt from the
 * saved data.
 */
using ConsolePlayer;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 23 in der Szene "Tool" aus play/: einen Kollaborateur in der Ecke von Raum 4 anlegen.</summary>
    public class CollabTests : GameTest
    {
        [Fact]
        public void Job23_a_collaborator_picked_in_blue_and_named_stands_with_its_nameplate_is_saved_and_is_back_after_a_new_login()
        {
            // The flags mark the principle 3 and 4 tutorials as done, and PlaceAt puts the player
            // in room 4.
            Arrive("cleo", dto =>
            {
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle3Tutorial3Finished = dto.Principle3KeyPickedUp = true;
                dto.Principle4TutorialFinished = dto.Principle4CanvasActive = true;
                PlaceAt(dto, -3f, 3f, 11f);
            });
            Assert.True(Player.Goto("CollabStation"));
            Assert.True(Player.Look("CollabStation/BlueButton"));
            Player.Mouse(0);
            Assert.True(Player.Look("CollabStation/CreateButton"));
            Player.Mouse(0);
            Assert.True(Player.Find("CollabNamePromptCanvas/Panel").activeInHierarchy);
            Player.Type("Dialog/NameInputField", "Berta");
            Player.Click("Dialog/ConfirmButton");
            // Waits for the game's own log line, captured by the GameTest sink, because the save
            // finishes asynchronously.
            Assert.True(Player.WaitUntil(() => Logged("Klon mit Material 'Blue' erfolgreich im Cloud-Backend gespeichert")));

            Collab collab = Assert.Single(CurrentInstance().Collabs);
            Assert.Equal(("Berta", "Blue"), (collab.Name, collab.MaterialName));
            // The clone's object name is built from the saved collab id.
            string clone = "TargetModel_Klon_" + collab.Id;
            Assert.Equal("Berta", Text(clone + "/NameBillboard(Clone)/Text"));
            Assert.Equal("Blue", Player.Get<MeshRenderer>(clone + "/Body").sharedMaterial.name);
            // The first collab stands at spawn point 0, within 0.1 units.
            Assert.True(Vector3.Distance(Player.Require("CollabSpawn_0").transform.position, Player.Require(clone).transform.position) < 0.1f);
            // GetOrCreate is called between Acquire and Release.
            CollabPreviewStudio.Acquire();
            Assert.NotNull(CollabPreviewStudio.GetOrCreate(collab)); // das Portrait für Tagebuch und Karte
            CollabPreviewStudio.Release();

            // Neu anmelden, wie nach einem neuen Start des Spiels: der Klon steht wieder da
            LogInAgain("cleo"); // der Klon fällt dabei aus 0,5 m auf seinen Platz
            Assert.Equal("Berta", Text(clone + "/NameBillboard(Clone)/Text"));
            Assert.Equal("Blue", Player.Get<MeshRenderer>(clone + "/Body").sharedMaterial.name);
            Assert.True(Vector3.Distance(Player.Require("CollabSpawn_0").transform.position, Player.Require(clone).transform.position) < 0.1f);
        }
    }
}
