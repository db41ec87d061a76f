/*
 * Pins down rules the playable flows rely on, mostly by calling static and manager methods
 * directly. It covers backend URL resolution, the completeness rules of the analysis question
 * sources, removal on the RENRIREN map, and which world objects are active or accept input. Map
 * builds a fresh manager holding two roles and one flow between them and returns all four, so each
 * map test starts from the same small state. The world-object test sets ToolSessionData.Instance
 * for its run and clears it to null at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Regeln, auf denen die Jobs ruhen: Backend-Ziel, Fragenquellen auf dem ausgelieferten JSON, Entfernen auf der Map, Weltobjekte nach Fortschritt.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Row by row: local development ignores a null custom URL; Production ignores the custom
        /// value; Custom trims the spaces but keeps the trailing slash; a blank custom URL falls
        /// back to production.
        /// </summary>
        [Theory]
        [InlineData(TestSessionManager.BackendTarget.LocalDevelopment, null, TestSessionManager.LocalDevelopmentUrl)]
        [InlineData(TestSessionManager.BackendTarget.Production, "http://ignored", TestSessionManager.ProductionUrl)]
        [InlineData(TestSessionManager.BackendTarget.Custom, "  http://127.0.0.1:6000/  ", "http://127.0.0.1:6000/")]
        [InlineData(TestSessionManager.BackendTarget.Custom, "   ", TestSessionManager.ProductionUrl)]
        public void ResolveBackendUrl_picks_the_target(TestSessionManager.BackendTarget target, string custom, string expected)
        {
            Assert.Equal(expected, TestSessionManager.ResolveBackendUrl(target, custom));
        }

        /// <summary>
        /// Row by row: a trailing slash and an upper-case, space-padded URL still count as
        /// production, while the local URL and an empty string do not.
        /// </summary>
        [Theory]
        [InlineData(TestSessionManager.ProductionUrl + "/", true)]
        [InlineData(" HTTPS://BACKEND.EXAMPLE ", true)]
        [InlineData(TestSessionManager.LocalDevelopmentUrl, false)]
        [InlineData("", false)]
        public void IsProductionUrl_ignores_case_spaces_and_trailing_slash(string url, bool expected)
        {
            Assert.Equal(expected, TestSessionManager.IsProductionUrl(url));
        }

        private static (RENRIRENManager manager, Role a, Role b, Flow flow) Map()
        {
            Frames.Fresh();
            var manager = new GameObject("RENRIREN").AddComponent<RENRIRENManager>();
            var a = new Role { Name = "A" };
            var b = new Role { Name = "B" };
            var flow = new Flow { FromRoleId = a.Id, ToRoleId = b.Id, Label = "Geld" };
            // Every analysis part is set to an empty object rather than left null, and the single
            // flow runs from A to B.
            manager.currentRenriren = new FullRenrirenDto
            {
                HoloMap = new FullHoloMapDto { Roles = new List<Role> { a, b }, Flows = new List<Flow> { flow } },
                ExchangeAnalysis = new FullExchangeAnalysisDto(),
                ImpactAnalysis = new ImpactAnalysis(),
                ValueCreationAnalysis = new ValueCreationAnalysis(),
                NewFlowCreationAnalysis = new NewFlowCreationAnalysis(),
            };
            return (manager, a, b, flow);
        }

        [Fact]
        public void Innovation_questions_are_complete_only_when_every_rating_and_the_free_text_are_given()
        {
            var (_, _, _, flow) = Map();
            var source = InnovationQuestionSource.Instance;
            // The count is bounded to 1 to 8 questions.
            Assert.InRange(source.Count, 1, 8);
            Assert.False(source.IsComplete(flow.Id));
            // Single requires exactly one question without a rating; if there are none or several,
            // the test fails here.
            int freeText = Enumerable.Range(0, source.Count).Single(i => !source.RequiresRating(i));
            for (int i = 0; i < source.Count; i++)
                if (i != freeText) source.SetAnswer(flow.Id, i, "1", null);
            // A free-text answer of only spaces must count as unanswered, so the flow stays
            // incomplete even though every rating is already set.
            source.SetAnswer(flow.Id, freeText, null, "   ");
            Assert.False(source.IsAnswered(flow.Id, freeText));
            Assert.False(source.IsComplete(flow.Id));
            // Real text completes the set: every rating plus a non-blank free text.
            source.SetAnswer(flow.Id, freeText, null, "Mehr Kontakt");
            Assert.True(source.IsComplete(flow.Id));
        }

        [Fact]
        public void New_flow_naming_questions_count_as_answered_once_submitted_even_empty()
        {
            var (_, _, _, flow) = Map();
            var source = NewFlowCreationQuestionSource.Instance;
            // Questions 3 and 4 are optional, but an optional question still counts as unanswered
            // until something is submitted for it.
            Assert.True(source.IsAnswerOptional(3));
            Assert.True(source.IsAnswerOptional(4));
            Assert.False(source.IsAnswered(flow.Id, 3));
            // Submitting an empty string is enough to mark question 3 as answered.
            source.SetAnswer(flow.Id, 3, null, "");
            Assert.True(source.IsAnswered(flow.Id, 3));
            for (int i = 0; i < source.Count; i++)
                if (i != 3) source.SetAnswer(flow.Id, i, source.RequiresRating(i) ? "0" : null, source.RequiresRating(i) ? null : "Text");
            Assert.True(source.IsComplete(flow.Id));
        }

        [Fact]
        public void Impact_questions_need_every_answer()
        {
            var (manager, _, _, flow) = Map();
            var data = ImpactQuestionData.Load();
            Assert.InRange(data.Count, 1, 8);
            // Answers go in through the manager, and completeness is read back from the loaded
            // question data; every question except the last is answered.
            for (int i = 0; i < data.Count - 1; i++)
                manager.SetImpactAnswer(flow.Id, i, data[i].RequiresRating ? "2" : null, data[i].RequiresRating ? null : "Text");
            // One missing answer is enough to leave the set incomplete.
            Assert.False(data.IsComplete(flow.Id));
            int last = data.Count - 1;
            manager.SetImpactAnswer(flow.Id, last, data[last].RequiresRating ? "2" : null, data[last].RequiresRating ? null : "Text");
            Assert.True(data.IsComplete(flow.Id));
        }

        [Fact]
        public void Removing_a_role_takes_its_flows_and_its_exchange_entries_with_it()
        {
            var (manager, a, b, flow) = Map();
            // The first assignment to the true side succeeds, a second one for the same role and
            // side is refused, and the false side is a separate slot.
            Assert.True(manager.AssignRoleToExchange(a.Id, true, "liefert"));
            Assert.False(manager.AssignRoleToExchange(a.Id, true, "doppelt"));
            Assert.True(manager.AssignRoleToExchange(a.Id, false, null));
            // Removing A must also remove the flow from A to B and both of A's exchange entries,
            // leaving only B.
            manager.RemoveRole(a.Id);
            Assert.Equal(new[] { b.Id }, manager.CurrentMap.Roles.Select(r => r.Id));
            Assert.Empty(manager.CurrentMap.Flows);
            Assert.False(manager.IsRoleInExchange(a.Id, true));
            Assert.False(manager.IsRoleInExchange(a.Id, false));
            // The reason for a removed entry comes back as an empty string, not null.
            Assert.Equal(string.Empty, manager.GetExchangeReason(a.Id, true));
        }

        [Fact]
        public void Removing_a_flow_keeps_the_roles_and_flows_need_two_distinct_roles_on_the_map()
        {
            var (manager, a, b, flow) = Map();
            // Removing the only flow leaves both roles in place.
            manager.RemoveFlow(flow.Id);
            Assert.Empty(manager.CurrentMap.Flows);
            Assert.Equal(2, manager.CurrentMap.Roles.Count);
            // A flow from a role to itself is refused and returns null, as is a flow to an id that
            // is not on the map.
            Assert.Null(manager.AddFlow(a.Id, a.Id, "selbst", true));
            Assert.Null(manager.AddFlow(a.Id, Guid.NewGuid(), "fehlt", true));
            // The label "  Ware " is stored trimmed as "Ware".
            Assert.Equal("Ware", manager.AddFlow(a.Id, b.Id, "  Ware ", true).Label);
        }

        /// <summary>
        /// Builds an entry with one completion key that switches it on and one that switches it
        /// off.
        /// </summary>
        private static WorldObjectManager.WorldObjectEntry Entry(string key, GameObject target, bool byDefault, string activeIf, string inactiveIf) =>
            new WorldObjectManager.WorldObjectEntry
            {
                entryKey = key, targetObject = target, defaultState = byDefault,
                activeIfAnyCompleted = new List<string> { activeIf }, inactiveIfAnyCompleted = new List<string> { inactiveIf },
            };

        [Fact]
        public void World_objects_follow_progress_a_veto_beats_an_unlock_and_only_unlocked_unvetoed_objects_take_input()
        {
            Frames.Fresh();
            // Only Introduction and Introduction2 count as completed for this run.
            ToolSessionData.Instance = new FullToolInstanceDto { IntroductionFinished = true, Introduction2Finished = true };
            var vetoed = new GameObject("vetoed");
            var unlocked = new GameObject("unlocked");
            unlocked.SetActive(false);
            var untouched = new GameObject("untouched");
            new GameObject("TutorialManager").AddComponent<TutorialManager>();
            var world = new GameObject("WorldObjectManager").AddComponent<WorldObjectManager>();
            // Expected results: "vetoed" is unlocked by Introduction but switched off by
            // Introduction2; "unlocked" starts off and is switched on by Introduction; "untouched"
            // has neither of its keys completed, so it keeps its default.
            world.entries = new List<WorldObjectManager.WorldObjectEntry>
            {
                Entry("vetoed", vetoed, true, "Introduction", "Introduction2"),
                Entry("unlocked", unlocked, false, "Introduction", "ShootTutorial"),
                Entry("untouched", untouched, true, "ShootTutorial", "InputTutorial"),
            };
            Frames.Run(2);

            // The veto wins over the unlock, so the object that starts active ends up inactive.
            Assert.False(vetoed.activeSelf);
            Assert.True(unlocked.activeSelf);
            Assert.True(untouched.activeSelf);
            Assert.False(world.CanInteractWithObject("vetoed"));
            // Keys are matched after trimming, and only an unlocked object without a veto takes
            // input.
            Assert.True(world.CanInteractWithObject(" unlocked "));
            // An object that is active by default but was never unlocked does not take input, and
            // neither does an unknown key.
            Assert.False(world.CanInteractWithObject("untouched"));
            Assert.False(world.CanInteractWithObject("missing"));
            ToolSessionData.Instance = null;
        }
    }
}
