/*
 * Plays the RENRIREN tutorials at the terminal through GameTest helpers and reads the tutorial
 * panel title and checklist text to tell which stage is showing. The first test walks the stages
 * in order. It then leaves, checks which tutorial flags were saved, logs in again and checks that
 * the terminal resumes at the stage it reached. The second test seeds a save with the earlier
 * tutorials finished. The theory starts sessions from test cases and compares the view mode and
 * role count with what each case seeds.
 */
using System.Linq;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 33: die RENRIREN-Tutorials am Terminal, Stufe für Stufe, und die Testfälle 5-8 an ihrer Stufe.</summary>
    public class RenrirenTutorialTests : GameTest
    {
        /// <summary>
        /// Both properties are expression-bodied, so each read fetches the current text rather than
        /// a cached value.
        /// </summary>
        private static string PanelTitle => Text("TutorialPanel/Title");
        private static string Checklist => Player.Show("RENRIRENTutorialChecklist");

        [Fact]
        public void Job33_a_new_player_is_led_stage_by_stage_and_finished_tutorials_are_not_told_again()
        {
            AtTerminal("nele", tutorialsDone: false);
            Assert.Equal("Deine Rolle", PanelTitle);
            Player.Drag("CollabEntry(Clone)[2]", "1000,700");
            Assert.False(Active("RolePrompt/Panel")); // erst sich selbst
            // Only after the player's own role is placed does the title move on to the stage for
            // further roles.
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Assert.Equal("Weitere Rollen", PanelTitle);
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            Place("CollabEntry(Clone)[2]", "700,300", "Hausmeister");
            // The row still shows an unticked box; clicking it below is what completes the stage.
            Assert.Contains("Ich habe alle Rollen platziert.\" [ ]", Checklist);
            Player.Click("RENRIRENTutorialChecklist/Row");
            Assert.Equal("Wertflüsse", PanelTitle);
            Link("MapNode(Clone)[2]", "MapNode(Clone)[1]", "Ideen");
            Link("MapNode(Clone)[3]", "MapNode(Clone)[1]", "Hilfe");
            // The same checklist row is clicked twice: the first click opens the all-flows check,
            // and the second opens the exchange analysis, which also switches the view mode.
            Player.Click("RENRIRENTutorialChecklist/Row[2]");
            Assert.Equal("Alle Wertflüsse?", PanelTitle);
            Player.Click("RENRIRENTutorialChecklist/Row[2]");
            Assert.Equal("Wertaustauschanalyse", PanelTitle);
            Assert.Equal(RENRIRENViewMode.ExchangeAnalysis, RENRIRENViewController.Mode);
            Assert.Contains("Ich habe alle Quellen zugeordnet.\" [ ]", Checklist);

            // After Escape the save must show the first three tutorials and 3_1 finished but not
            // 4: the exchange stage was reached but not completed.
            Player.Key(KeyCode.Escape);
            var saved = CurrentInstance();
            Assert.True(saved.RenrirenTutorial1Finished && saved.RenrirenTutorial2Finished && saved.RenrirenTutorial3Finished && saved.RenrirenTutorial3_1Finished);
            Assert.False(saved.RenrirenTutorial4Finished);

            LogInAgain("nele");
            OpenTerminal();
            // On a fresh login the panel resumes at the unfinished exchange stage, and the three
            // roles placed earlier are still on the map.
            Assert.Equal("Wertaustauschanalyse", PanelTitle);
            Assert.Equal(3, RENRIRENManager.Instance.CurrentMap.Roles.Count);
        }

        [Fact]
        public void While_all_flows_are_checked_the_exchange_view_shows_no_ticked_sources_or_sinks()
        {
            Arrive("otto", dto =>
            {
                // With tutorials 1 to 3 finished but 3_1 not, the terminal should open at the
                // all-flows check.
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle4TutorialFinished = true;
                dto.RenrirenTutorial1Finished = dto.RenrirenTutorial2Finished = dto.RenrirenTutorial3Finished = true;
                PlaceAt(dto, 1.76f, 3f, 10.83f);
            });
            OpenTerminal();
            Assert.Equal("Alle Wertflüsse?", PanelTitle);
            Player.Click("ExchangeButton");
            // During that stage the exchange view shows no checklist row at all.
            Assert.Null(Player.Find("RENRIRENTutorialChecklist/Row"));
        }

        [Theory]
        [InlineData(TestSessionManager.TestCase.Case5_AfterImpactAnalysis, RENRIRENViewMode.ImpactAnalysis, 3)]
        [InlineData(TestSessionManager.TestCase.Case6_ImpactToInnovationTransition, RENRIRENViewMode.ImpactAnalysis, 2)]
        [InlineData(TestSessionManager.TestCase.Case7_InnovationToNewFlowCreationTransition, RENRIRENViewMode.InnovationAnalysis, 3)]
        [InlineData(TestSessionManager.TestCase.Case8_NewFlowCreationToTutorial10Transition, RENRIRENViewMode.InnovationAnalysis, 3)]
        public void A_test_case_opens_the_terminal_at_its_stage_with_the_map_it_seeds(TestSessionManager.TestCase testCase, RENRIRENViewMode view, int roles)
        {
            Register("tess");
            // The inspector settings turn on a test session for the given case and account, and
            // the log line below shows that its setup has finished.
            StartGame(inspector: t => t.Set("isActive", true).Set("testUsername", "tess").Set("testPassword", "geheim1").Set("testCase", testCase));
            Assert.True(Player.WaitUntil(() => Logged($"Test-Session '{testCase}' initialisiert")));
            LogIn("tess");
            Assert.True(Player.WaitUntil(() => Scene == "Tool" && ToolInstanceManager.IsReady));
            // Fixed waits give the tool scene and the terminal time to settle before view mode and
            // map are read.
            Player.Wait(1f);
            OpenTerminal();
            Player.Wait(0.5f);
            Assert.Equal(view, RENRIRENViewController.Mode);
            Assert.Equal(roles, RENRIRENManager.Instance.CurrentMap.Roles.Count);
            // Counts lines in the content dump that are exactly a map node, so the nodes on screen
            // must match the role count in the model.
            Assert.Equal(roles, Player.Show("Content").Split('\n').Count(l => l.Trim() == "MapNode(Clone)"));
        }
    }
}
