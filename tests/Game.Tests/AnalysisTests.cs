using System;
using System.Collections.Generic;
using System.Linq;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 30-31 am Terminal: Wirkungs- und Innovationsanalyse auf einer selbst gezeichneten Map.</summary>
    public class AnalysisTests : GameTest
    {
        private static FullHoloMapDto Map => RENRIRENManager.Instance.CurrentMap;

        // Pfade der Fragebögen, Auswertungen und Übersichten; "Impact" oder "Innovation" davor.
        private static string Prompt(string kind) => $"{kind}FlowPromptCanvas/Panel/Dialog";
        private static string Docked(string kind) => $"{kind}EmptyPanel/{kind}FlowPromptDocked";
        private static string Review(string kind) => $"{kind}FlowReviewPromptCanvas/Panel/Dialog";
        private static string Overview(string kind) => $"{kind}OverviewPromptCanvas/Panel/Dialog";

        /// <summary>Wie in den Terminal-Tests: nach Raum 4 mit Berta und Carl, alle RENRIREN-Tutorials durch; E öffnet das Terminal.</summary>
        private void AtTerminal(string name)
        {
            Arrive(name, dto =>
            {
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle4TutorialFinished = dto.Principle4CanvasActive = true;
                dto.RenrirenTutorial1Finished = dto.RenrirenTutorial2Finished = dto.RenrirenTutorial3Finished = dto.RenrirenTutorial3_1Finished = true;
                dto.RenrirenTutorial4Finished = dto.RenrirenTutorial5Finished = dto.RenrirenTutorial6Finished = dto.RenrirenTutorial6_1Finished = true;
                dto.RenrirenTutorial7Finished = dto.RenrirenTutorial8Finished = dto.RenrirenTutorial9Finished = dto.RenrirenTutorial10Finished = true;
                dto.Collabs.Add(new Collab { Name = "Berta", MaterialName = "Blue" });
                dto.Collabs.Add(new Collab { Name = "Carl", MaterialName = "Red" });
                PlaceAt(dto, 1.76f, 3f, 10.83f);
                dto.Guide.GuidePosition.Position = new SerializableVector3(-3.6f, 3f, 11.4f);
            });
            Player.Look("Terminal");
            Player.Key(KeyCode.E);
            Assert.True(Player.WaitUntil(() => Map != null));
        }

        private static void Place(string entry, string pixel, string role)
        {
            Player.Drag(entry, pixel);
            Player.Type("RolePrompt/Panel/InputField", role);
            Player.Click("RolePrompt/Panel/ConfirmButton");
        }

        private static void Link(string from, string to, string label)
        {
            Player.Click(from, PointerEventData.InputButton.Right);
            Player.Click(to);
            Player.Type("FlowPrompt/Panel/InputField", label);
            Player.Click("FlowPrompt/Panel/ConfirmButton");
        }

        /// <summary>Du, Berta und Carl; Flow[1] „Rat“ Berta → Du, Flow[2] „Hilfe“ Carl → Du, Flow[3] „Ideen“ Du → Berta.</summary>
        private static void DrawMap()
        {
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            Place("CollabEntry(Clone)[2]", "700,300", "Hausmeister");
            Link("MapNode(Clone)[2]", "MapNode(Clone)[1]", "Rat");
            Link("MapNode(Clone)[3]", "MapNode(Clone)[1]", "Hilfe");
            Link("MapNode(Clone)[1]", "MapNode(Clone)[2]", "Ideen");
        }

        /// <summary>Beantwortet die offenen Fragen im vollflächigen Bogen: Freitext, wo es keine Optionen gibt, sonst die Option.</summary>
        private static void AnswerRest(string kind, int option, string text = "Mehr Austausch")
        {
            while (Active(Prompt(kind)))
            {
                if (Active(Prompt(kind) + "/RatingRow/Rating0")) Player.Click($"{Prompt(kind)}/RatingRow/Rating{option}");
                else Player.Type(Prompt(kind) + "/AnswerInputField", text);
                Player.Click(Prompt(kind) + "/NextButton");
            }
        }

        /// <summary>Die aktiven Kinder eines Objekts mit diesem Namen.</summary>
        private static List<GameObject> Children(string path, string name) =>
            Player.Require(path).transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeSelf && g.name == name).ToList();

        /// <summary>Die Wertflüsse der Zeilen einer Übersicht, von oben.</summary>
        private static string[] Rows(string kind) =>
            Children(Overview(kind) + "/Viewport/Content", "Row").Select(r => r.transform.Find("Cell1").GetComponent<TMPro.TMP_Text>().text).ToArray();

        private static Color Line(int flow) => Player.Get<Image>($"Flow[{flow}]/LineStart").color;
        private static Color Sample(string name) => Player.Get<Image>("MapLegend/" + name).color;

        /// <summary>Verlässt das Terminal (speichert), loggt neu ein und öffnet das Terminal wieder.</summary>
        private void Again(string name)
        {
            Player.Key(KeyCode.Escape);
            Frames.Fresh();
            ToolSessionData.Instance = null;
            typeof(TutorialManager).GetProperty(nameof(TutorialManager.IsTutorialActive)).SetValue(null, false);
            StartGame();
            LogIn(name);
            Assert.True(Player.WaitUntil(() => Scene == "Tool" && ToolInstanceManager.IsReady));
            Player.Look("Terminal");
            Player.Key(KeyCode.E);
            Assert.True(Player.WaitUntil(() => Map != null && Active("Flow")));
        }

        [Fact]
        public void Job30_impact_questions_on_a_flow_into_you_review_card_edit_overview_and_back_after_a_new_login()
        {
            AtTerminal("ina");
            DrawMap();
            Player.Click("ImpactButton");
            Player.Click("Flow[3]"); // „Ideen“ geht von dir aus: keine Wirkungsfragen
            Assert.False(Active(Prompt("Impact")));
            Player.Click("Flow[1]");
            Assert.Equal("Frage 1 von 8", Text(Prompt("Impact") + "/Progress"));
            Player.Type(Prompt("Impact") + "/AnswerInputField", "Ich plane damit meine Woche.");
            Player.Click(Prompt("Impact") + "/NextButton");
            Player.Key(KeyCode.Tab); // der Bogen dockt im Wirkungs-Panel an
            Assert.False(Active(Prompt("Impact")));
            Assert.Equal("Frage 2 von 8", Text(Docked("Impact") + "/Header/Progress"));
            Player.Click(Docked("Impact") + "/Viewport/Content/RatingRow/Rating2");
            Player.Click(Docked("Impact") + "/Footer");
            Player.Key(KeyCode.Tab);
            AnswerRest("Impact", 1);

            Assert.Equal("Rat", Text(Review("Impact") + "/Title"));
            Assert.Equal(8, Children(Review("Impact") + "/Viewport/Content", "Card").Count);
            Player.Click(Review("Impact") + "/Viewport/Content/Card[3]");
            Assert.Equal("Speichern", Text(Prompt("Impact") + "/NextButton/Label"));
            Player.Click(Prompt("Impact") + "/RatingRow/Rating0");
            Player.Click(Prompt("Impact") + "/NextButton");
            Assert.Equal("Bewertung: negativ", Text(Review("Impact") + "/Viewport/Content/Card[3]/RatingChip/Label"));
            Player.Click(Review("Impact") + "/CloseButton");

            Player.Click("ImpactOverviewButton/Button");
            Assert.Equal(new[] { "Rat", "Hilfe" }, Rows("Impact"));
            Player.Click(Overview("Impact") + "/Viewport/Content/Row[2]/HideRow");
            Player.Click(Overview("Impact") + "/HeaderViewport/HeaderContent/HideColumn5");
            Assert.Equal(new[] { "Rat" }, Rows("Impact"));
            Assert.False(Active(Overview("Impact") + "/HeaderViewport/HeaderContent/HeaderCell5"));
            Player.Click(Overview("Impact") + "/ResetButton");
            Assert.Equal(new[] { "Rat", "Hilfe" }, Rows("Impact"));
            Assert.True(Active(Overview("Impact") + "/HeaderViewport/HeaderContent/HeaderCell5"));
            Player.Click(Overview("Impact") + "/CloseButton");

            Guid rat = Map.Flows.Single(f => f.Label == "Rat").Id;
            Again("ina");
            var row = Assert.Single(Assert.Single(CurrentInstance().VNAs).ImpactAnalysis.Rows);
            Assert.Equal((rat, "Ich plane damit meine Woche.", "2", "0"), (row.FlowId, row.Values[100], row.Values[1], row.Values[2]));
            Player.Click("ImpactButton");
            Player.Click("Flow[1]"); // alles beantwortet: gleich die Auswertung
            Assert.Equal("Bewertung: negativ", Text(Review("Impact") + "/Viewport/Content/Card[3]/RatingChip/Label"));
            Assert.Equal("Ich plane damit meine Woche.", Text(Review("Impact") + "/Viewport/Content/Card[1]/AnswerBox/Text"));
        }

        [Fact]
        public void Job31_innovation_questions_on_your_own_flow_review_card_edit_overview_and_back_after_a_new_login()
        {
            AtTerminal("ivo");
            DrawMap();
            Player.Click("InnovationButton");
            Player.Click("Flow[1]"); // „Rat“ kommt zu dir: keine Innovationsfragen
            Assert.False(Active(Prompt("Innovation")));
            Player.Click("Flow[3]");
            Assert.Equal("Frage 1 von 8", Text(Prompt("Innovation") + "/Progress"));
            Player.Click(Prompt("Innovation") + "/RatingRow/Rating2");
            Player.Click(Prompt("Innovation") + "/NextButton");
            Player.Key(KeyCode.Tab); // der Bogen dockt im Innovations-Panel an
            Assert.Equal("Frage 2 von 8", Text(Docked("Innovation") + "/Header/Progress"));
            Player.Click(Docked("Innovation") + "/Viewport/Content/RatingRow/Rating0");
            Player.Type(Docked("Innovation") + "/Viewport/Content/AnswerInputField", "geht schnell");
            Player.Click(Docked("Innovation") + "/Footer");
            Player.Key(KeyCode.Tab);
            AnswerRest("Innovation", 1, "Wöchentlich Ideen sammeln");

            Assert.Equal("Ideen", Text(Review("Innovation") + "/Title"));
            Assert.Equal(8, Children(Review("Innovation") + "/Viewport/Content", "Card").Count);
            Player.Click(Review("Innovation") + "/Viewport/Content/Card[2]");
            Assert.Equal("Speichern", Text(Prompt("Innovation") + "/NextButton/Label"));
            Assert.Equal("geht schnell", Player.Get<TMPro.TMP_InputField>(Prompt("Innovation") + "/AnswerInputField").text);
            Player.Click(Prompt("Innovation") + "/RatingRow/Rating2");
            Player.Click(Prompt("Innovation") + "/NextButton");
            Assert.Equal("Bewertung: hoch", Text(Review("Innovation") + "/Viewport/Content/Card[2]/RatingChip/Label"));
            Player.Click(Review("Innovation") + "/CloseButton");

            Player.Click("InnovationOverviewButton/Button");
            Assert.Equal(new[] { "Ideen" }, Rows("Innovation"));
            Player.Click(Overview("Innovation") + "/HeaderViewport/HeaderContent/HideColumn4");
            Assert.False(Active(Overview("Innovation") + "/HeaderViewport/HeaderContent/HeaderCell4"));
            Player.Click(Overview("Innovation") + "/Viewport/Content/Row/HideRow");
            Assert.Empty(Rows("Innovation"));
            Assert.Equal("Alle Wertflüsse sind ausgeblendet.", Text(Overview("Innovation") + "/Viewport/Content/EmptyHint"));
            Player.Click(Overview("Innovation") + "/ResetButton");
            Assert.Equal(new[] { "Ideen" }, Rows("Innovation"));
            Assert.True(Active(Overview("Innovation") + "/HeaderViewport/HeaderContent/HeaderCell4"));
            Player.Click(Overview("Innovation") + "/CloseButton");

            Guid ideas = Map.Flows.Single(f => f.Label == "Ideen").Id;
            Again("ivo");
            var row = Assert.Single(Assert.Single(CurrentInstance().VNAs).ValueCreationAnalysis.Rows);
            Assert.Equal((ideas, "2", "2", "geht schnell", "Wöchentlich Ideen sammeln"), (row.FlowId, row.Values[0], row.Values[1], row.Values[101], row.Values[107]));
            Player.Click("InnovationButton");
            Player.Click("Flow[3]");
            Assert.Equal("Bewertung: hoch", Text(Review("Innovation") + "/Viewport/Content/Card[2]/RatingChip/Label"));
            Assert.Equal("Wöchentlich Ideen sammeln", Text(Review("Innovation") + "/Viewport/Content/Card[8]/AnswerBox/Text"));
        }
    }
}
