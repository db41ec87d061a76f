/*
 * Drives the RENRIREN terminal through a simulated player and checks both the objects on screen
 * and the map data behind them. Each test enters the terminal as its own user, acts through
 * clicks, drags, typing and keys, and reads results from UI texts and the live Map. Escape leaves
 * the terminal and is expected to persist the map, so every check on the saved VNAs through
 * CurrentInstance comes after it. DrawMap builds a shared layout of three roles and two flows,
 * which the flow, editing and exchange tests use.
 */
using System.Collections.Generic;
using System.Linq;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 24-28 am Terminal: öffnen und verlassen, Ansichten, Rollen, Flows, die Map bearbeiten.</summary>
    public class TerminalTests : GameTest
    {
        /// <summary>Du, Berta und Carl auf der Map; ein formeller Flow Du → Berta, ein informeller Carl → Du.</summary>
        private static void DrawMap()
        {
            // Entries are indexed from 1, and only the own entry leaves the list once it is placed
            // (Job26 checks this). So the first call places the own role, the second call at [1]
            // now takes the second collaborator, and the third collaborator sits at [2].
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            Place("CollabEntry(Clone)[2]", "700,300", "Hausmeister");
            // Map nodes are numbered in placement order, so node 1 is the own role, node 2 the
            // second role and node 3 the third. Job27 expects the first flow to be tangible
            // (formal) and the second, with formal: false, not.
            Link("MapNode(Clone)[1]", "MapNode(Clone)[2]", "Ideen");
            Link("MapNode(Clone)[3]", "MapNode(Clone)[1]", "Hilfe", formal: false);
        }

        [Fact]
        public void Job24_the_terminal_takes_the_controls_and_leaving_it_gives_them_back_and_saves_the_map()
        {
            // Entering the terminal must hand input to the UI: the player controller is disabled
            // and the cursor unlocked so the map can be clicked.
            AtTerminal("tom");
            Assert.True(Active("RENRIRENCanvas"));
            Assert.False(Player.Get<PlayerController>("Player").enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // A role is placed before leaving so the saved map has something to check.
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");

            // Escape reverses the three states checked above and writes the map. The saved
            // instance must hold exactly one VNA with exactly this one role, flagged as the own
            // role and carrying the typed description.
            Player.Key(KeyCode.Escape);
            Assert.False(Active("RENRIRENCanvas"));
            Assert.True(Player.Get<PlayerController>("Player").enabled);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Role you = Assert.Single(Assert.Single(CurrentInstance().VNAs).HoloMap.Roles);
            Assert.True(you.IsYou);
            Assert.Equal("Schülerin", you.Description);
        }

        [Fact]
        public void Job24_a_role_moved_while_the_map_is_being_saved_stays_moved_and_is_saved_on_leaving()
        {
            AtTerminal("tia");
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            var manager = RENRIRENManager.Instance;
            // Assigned inside Engine.Run and only read after that call has returned.
            System.Threading.Tasks.Task save = null;
            Engine.Run(() =>
            {
                // Starting the save and moving the role in the same engine call puts the move
                // between the request and its reply. The test expects the reply not to reset the
                // newer position.
                save = manager.SaveMapAsync();
                manager.UpdateRolePosition(manager.YouRoleId, new Vector2(123f, 45f)); // die Antwort des Servers steht noch aus
            });
            // Frames are pumped until the save task has completed, so any late reply has already
            // been applied before the position is read.
            Frames.Until(() => save.IsCompleted);
            Assert.Equal(123f, Assert.Single(Map.Roles).MapX);

            // Leaving saves again, and the stored role must still carry the moved x of 123.
            Player.Key(KeyCode.Escape);
            Assert.Equal(123f, Assert.Single(Assert.Single(CurrentInstance().VNAs).HoloMap.Roles).MapX);
        }

        [Fact]
        public void Job25_the_navigator_switches_between_map_exchange_impact_and_innovation()
        {
            AtTerminal("uwe");
            // Each tuple names a navigator button, the view mode it must select and a panel that
            // must be visible in that mode. Map comes last, so the terminal ends in the map view.
            var views = new (string button, RENRIRENViewMode mode, string panel)[]
            {
                ("ExchangeButton", RENRIRENViewMode.ExchangeAnalysis, "SourceAndSinkPanel"),
                ("ImpactButton", RENRIRENViewMode.ImpactAnalysis, "ImpactEmptyPanel"),
                ("InnovationButton", RENRIRENViewMode.InnovationAnalysis, "InnovationEmptyPanel"),
                ("MapButton", RENRIRENViewMode.Map, "CollabPanel"),
            };
            foreach (var (button, mode, panel) in views)
            {
                Player.Click(button);
                Assert.Equal(mode, RENRIRENViewController.Mode);
                Assert.True(Active(panel));
                // The map viewport must stay visible in all four modes.
                Assert.True(Active("MapViewport"));
                // The collab panel shows only in map mode, so this expects false for the first
                // three tuples and true for the last.
                Assert.Equal(mode == RENRIRENViewMode.Map, Active("CollabPanel"));
            }
        }

        [Fact]
        public void Job26_roles_are_dragged_from_the_list_onto_the_map_and_named()
        {
            AtTerminal("vera");
            // The entry list is read as text. Lines containing "Name" are kept, and the value
            // between their first pair of double quotes is taken, giving the entry names in list
            // order.
            Assert.Equal(new[] { "Du", "Berta", "Carl" }, Player.Show("Entries").Split('\n').Where(l => l.Contains("Name")).Select(l => l.Split('"')[1]));
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            // Node 1 must show the own name with the first role text, and node 2 the second
            // collaborator with the second role text.
            Assert.Equal(new[] { ("Du", "Schülerin"), ("Berta", "Lehrerin") },
                new[] { 1, 2 }.Select(i => (Text($"MapNode(Clone)[{i}]/Name"), Text($"MapNode(Clone)[{i}]/Role"))));
            Assert.Equal(2, Map.Roles.Count);
            // The drops were 600 screen units apart horizontally (1000 − 400), and the stored x
            // positions must differ by the same 600 within 1.
            Assert.Equal(Map.Roles[1].MapX - Map.Roles[0].MapX, 600f, 1f); // dort, wo sie abgelegt wurden
            Assert.Equal(new[] { "Berta", "Carl" }, Player.Show("Entries").Split('\n').Where(l => l.Contains("Name")).Select(l => l.Split('"')[1])); // "Du" steht nur einmal auf der Map
        }

        [Fact]
        public void Job27_flows_are_drawn_from_node_to_node_named_and_formal_or_informal()
        {
            AtTerminal("wim");
            DrawMap();
            // There are exactly two flows, found by label, and each must keep its direction and
            // its formal flag, stored as IsTangible.
            Assert.Equal(2, Map.Flows.Count);
            Flow ideas = Map.Flows.Single(f => f.Label == "Ideen"), help = Map.Flows.Single(f => f.Label == "Hilfe");
            // Roles[0..2] match nodes 1..3, so the first flow runs from the own role to the second
            // role and is tangible. The second runs from the third role to the own role and is
            // not.
            Assert.Equal((Map.Roles[0].Id, Map.Roles[1].Id, true), (ideas.FromRoleId, ideas.ToRoleId, ideas.IsTangible));
            Assert.Equal((Map.Roles[2].Id, Map.Roles[0].Id, false), (help.FromRoleId, help.ToRoleId, help.IsTangible));
            // Flow label objects are numbered in drawing order, like nodes.
            Assert.Equal(new[] { "Ideen", "Hilfe" }, new[] { 1, 2 }.Select(i => Text($"Flow[{i}]/Label")));
        }

        [Fact]
        public void Job28_nodes_and_flows_are_moved_renamed_and_deleted_the_view_pans_and_zooms_and_the_map_comes_back_as_left()
        {
            AtTerminal("xaver");
            DrawMap();
            // Node 3 was dropped at 700,300 and is dragged to 900,150, so its stored x must rise
            // by 900 − 700 = 200 within 1. The vertical move is not checked.
            float before = Map.Roles[2].MapX;
            Player.Drag("MapNode(Clone)[3]", "900,150");
            Assert.Equal(before + 200f, Map.Roles[2].MapX, 1f);

            // A double click on a node opens its rename dialog, where the role field is filled and
            // confirmed.
            Player.Click("MapNode(Clone)[2]", clickCount: 2);
            Player.Type("MapNodeRenamePromptCanvas/Panel/Dialog/RoleRow/RoleInputField", "Schulleiterin");
            Player.Click("MapNodeRenamePromptCanvas/Panel/Dialog/ConfirmButton");
            Assert.Equal("Schulleiterin", Text("MapNode(Clone)[2]/Role"));
            // Flow 1 is renamed, then Flow 2 is deleted from the same dialog, leaving only the
            // renamed flow.
            Player.Click("Flow[1]", clickCount: 2);
            Player.Type("LabelInputField", "Gute Ideen");
            Player.Click("MapFlowRenamePromptCanvas/Panel/Dialog/ConfirmButton");
            Player.Click("Flow[2]", clickCount: 2);
            Player.Click("MapFlowRenamePromptCanvas/Panel/Dialog/DeleteButton");
            Assert.Equal("Gute Ideen", Assert.Single(Map.Flows).Label);
            // Node 3 was the source of the deleted flow; removing it leaves two roles.
            Player.Click("MapNode(Clone)[3]/RemoveButton");
            Assert.Equal(2, Map.Roles.Count);

            // Panning and zooming act on the viewport's content transform. A drag over the
            // viewport must change its anchored position, and a positive scroll must scale it
            // above 1.
            var content = (RectTransform)Player.Require("MapViewport/Content").transform;
            Vector2 panned = content.anchoredPosition;
            Player.Drag("MapViewport", "900,600");
            Assert.NotEqual(panned, content.anchoredPosition);
            Player.Scroll("MapViewport", 1f);
            Assert.True(content.localScale.x > 1f);
            // The controls info dialog is opened and closed through its button path.
            Player.Click("MapInfoButton/Button");
            Assert.True(Active("MapControlsInfoPromptCanvas/Panel"));
            Player.Click("MapControlsInfoPromptCanvas/Panel/Dialog/CloseButton");

            // After leaving and logging in again, the terminal must rebuild the map from the saved
            // state: the node roles in order and the one remaining flow, whose label object is
            // then unnumbered.
            Player.Key(KeyCode.Escape);
            LogInAgain("xaver");
            OpenTerminal();
            Assert.Equal(new[] { "Schülerin", "Schulleiterin" }, new[] { 1, 2 }.Select(i => Text($"MapNode(Clone)[{i}]/Role")));
            Assert.Equal("Gute Ideen", Text("Flow/Label"));
        }

        [Fact]
        public void Job29_roles_dropped_on_sources_and_sinks_keep_their_reason_can_be_removed_and_the_reflection_is_answered()
        {
            AtTerminal("yara");
            DrawMap();
            // In the exchange view, dragging a node onto the sources or sinks zone opens a reason
            // dialog.
            Player.Click("ExchangeButton");
            Player.Drag("MapNode(Clone)[2]", "SourcesZone");
            Assert.False(Player.Get<UnityEngine.UI.Button>("ExchangeReasonPromptCanvas/Panel/Dialog/ConfirmButton").interactable); // ohne Begründung nicht
            Player.Type("ReasonInputField", "Sie bringt Ideen.");
            Player.Click("ExchangeReasonPromptCanvas/Panel/Dialog/ConfirmButton");
            Player.Drag("MapNode(Clone)[3]", "SinksZone");
            Player.Type("ReasonInputField", "Er bekommt mehr, als er gibt.");
            Player.Click("ExchangeReasonPromptCanvas/Panel/Dialog/ConfirmButton");
            // Hovering the source entry must show its stored reason in the tooltip.
            Player.Hover("SourcesZone/Entries/Entry");
            Assert.Equal("Sie bringt Ideen.", Text("ExchangeReasonTooltip/Text"));
            // Removing the only sink entry empties that zone, which brings back its hint.
            Player.Click("SinksZone/Entries/Entry/Remove");
            Assert.True(Active("SinksZone/Entries/Hint"));

            // A double click on the reflection answer view opens its answer dialog, and the
            // confirmed text must then show in the view.
            Player.Click("RENRIRENReflectionAnswerView", clickCount: 2);
            Player.Type("AnswerInputField", "Wir brauchen mehr Austausch.");
            Player.Click("RENRIRENReflectionAnswerPromptCanvas/Panel/Dialog/ConfirmButton");
            Assert.Equal("Wir brauchen mehr Austausch.", Text("RENRIRENReflectionAnswerView/Answer"));

            Player.Key(KeyCode.Escape);
            // The saved exchange analysis holds the source role, whose id is resolved through the
            // saved map to the second collaborator. The removed sink must not have been saved.
            var saved = Assert.Single(CurrentInstance().VNAs);
            Role source = Assert.Single(saved.ExchangeAnalysis.Sources);
            Assert.Equal("Berta", saved.HoloMap.Roles.Single(r => r.Id == source.Id).Name);
            Assert.Empty(saved.ExchangeAnalysis.Sinks);
        }

        [Fact]
        public void Job32_the_new_flow_questions_after_an_innovation_answer_create_and_name_a_new_flow_and_role_on_the_map()
        {
            // All question steps share this dialog path prefix.
            const string prompt = "InnovationFlowPromptCanvas/Panel/Dialog";
            // The arrival data marks the earlier principle tutorials and terminal tutorials 1 to 8
            // as finished, adds one collaborator and places the player at a fixed position.
            Arrive("zora", dto =>
            {
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle4TutorialFinished = true;
                dto.RenrirenTutorial1Finished = dto.RenrirenTutorial2Finished = dto.RenrirenTutorial3Finished = dto.RenrirenTutorial3_1Finished = true;
                dto.RenrirenTutorial4Finished = dto.RenrirenTutorial5Finished = dto.RenrirenTutorial6Finished = dto.RenrirenTutorial6_1Finished = true;
                dto.RenrirenTutorial7Finished = dto.RenrirenTutorial8Finished = true;
                dto.Collabs.Add(new Collab { Name = "Berta", MaterialName = "Blue" });
                PlaceAt(dto, 1.76f, 3f, 10.83f);
            });
            OpenTerminal();
            Player.Click("MapButton");
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            Link("MapNode(Clone)[1]", "MapNode(Clone)[2]", "Ideen");
            Player.Click("InnovationButton");
            // Clicking the flow in the innovation view opens its questionnaire: seven rating
            // questions, each answered with the first rating, then one free-text answer.
            Player.Click("Flow");
            for (int i = 0; i < 7; i++)
            {
                Player.Click(prompt + "/RatingRow/Rating1");
                Player.Click(prompt + "/NextButton");
            }
            Player.Type(prompt + "/AnswerInputField", "Ideen sammeln");
            Player.Click(prompt + "/NextButton");
            Player.Click("InnovationFlowReviewPromptCanvas/Panel/Dialog/CloseButton");
            while (RENRIRENTutorialGuideManager.IsRenrirenTutorialActive) Player.Key(KeyCode.Space); // Tutorial 9

            // The follow-up asks five questions in the same prompt. Rating 0 on questions 2 and 3
            // answers yes, and questions 4 and 5 then take the flow name and the role name.
            Assert.Equal("Frage 1 von 5", Text(prompt + "/Progress"));
            Player.Type(prompt + "/AnswerInputField", "Ein Ideen-Markt");
            Player.Click(prompt + "/NextButton");
            Player.Click(prompt + "/RatingRow/Rating0"); // ja, ein neuer Wertfluss
            Player.Click(prompt + "/NextButton");
            Player.Click(prompt + "/RatingRow/Rating0"); // ja, eine neue Rolle
            Player.Click(prompt + "/NextButton");
            Player.Type(prompt + "/AnswerInputField", "Ideen-Markt");
            Player.Click(prompt + "/NextButton");
            Player.Type(prompt + "/AnswerInputField", "Marktleitung");
            Player.Click(prompt + "/NextButton");
            Player.Click("InnovationFlowReviewPromptCanvas/Panel/Dialog/CloseButton");

            // Exactly one flow may be flagged IsNew, and it must carry the typed name and the same
            // endpoints as the flow that was clicked.
            Flow created = Map.Flows.Single(f => f.IsNew);
            Flow trigger = Map.Flows.Single(f => f.Label == "Ideen");
            Assert.Equal(("Ideen-Markt", trigger.FromRoleId, trigger.ToRoleId), (created.Label, created.FromRoleId, created.ToRoleId)); // von dir zu der Rolle, die ihn erhält
            // The new role must exist exactly once under the typed name, and the tutorial panel
            // must show its closing title.
            Assert.Single(Map.Roles, r => r.Name == "Marktleitung");
            Assert.Equal("Geschafft!", Text("TutorialPanel/Title"));
            Player.Key(KeyCode.Escape);
            // The save must hold three roles (two placed and the new one) and the new flow, still
            // flagged IsNew.
            var saved = Assert.Single(CurrentInstance().VNAs);
            Assert.Equal(3, saved.HoloMap.Roles.Count);
            Assert.Contains(saved.HoloMap.Flows, f => f.IsNew && f.Label == "Ideen-Markt");
        }
    }
}
