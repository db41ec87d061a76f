/*
 * End-to-end UI tests that steer the terminal through a scripted player. Each test logs in, draws
 * a small map of three roles and three flows, and opens the impact or innovation analysis. It then
 * answers the questionnaires by clicking rating buttons and typing text, and checks the review
 * cards, the tabular overviews and the rows read back after a fresh login. Every path helper takes
 * the kind prefix, so one helper serves both analyses. The rule tests cover flow colouring per
 * analysis, the question layout in each locale with its next-button gate, and which flows the
 * overviews list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 30-31 am Terminal: Wirkungs- und Innovationsanalyse auf einer selbst gezeichneten Map.</summary>
    public class AnalysisTests : GameTest
    {

        // Pfade der Fragebögen, Auswertungen und Übersichten; "Impact" oder "Innovation" davor.
        private static string Prompt(string kind) => $"{kind}FlowPromptCanvas/Panel/Dialog";
        /// <summary>
        /// A docked questionnaire lives under the kind's empty panel, not under the prompt canvas.
        /// Its progress therefore sits under Header, its question and options under
        /// Viewport/Content, and its next button is the Footer.
        /// </summary>
        private static string Docked(string kind) => $"{kind}EmptyPanel/{kind}FlowPromptDocked";
        private static string Review(string kind) => $"{kind}FlowReviewPromptCanvas/Panel/Dialog";
        private static string Overview(string kind) => $"{kind}OverviewPromptCanvas/Panel/Dialog";

        /// <summary>Du, Berta und Carl; Flow[1] „Rat“ Berta → Du, Flow[2] „Hilfe“ Carl → Du, Flow[3] „Ideen“ Du → Berta.</summary>
        private static void DrawMap()
        {
            // Two entries come from the first palette slot and one from the second. The Link calls
            // below refer to the placed nodes as MapNode(Clone)[1..3] in this placement order.
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            Place("CollabEntry(Clone)[2]", "700,300", "Hausmeister");
            // The first argument is the source node and the second the target, so the first two
            // flows point into node 1 and the third leaves it.
            Link("MapNode(Clone)[2]", "MapNode(Clone)[1]", "Rat");
            Link("MapNode(Clone)[3]", "MapNode(Clone)[1]", "Hilfe");
            Link("MapNode(Clone)[1]", "MapNode(Clone)[2]", "Ideen");
        }

        /// <summary>Beantwortet die offenen Fragen im vollflächigen Bogen: Freitext, wo es keine Optionen gibt, sonst die Option.</summary>
        private static void AnswerRest(string kind, int option, string text = "Mehr Austausch")
        {
            // One question is answered per pass. After the last answer the full-screen prompt
            // gives way to the review, which ends the loop.
            while (Active(Prompt(kind)))
            {
                // An active Rating0 marks a question that offers options. The option is a
                // zero-based index, so option 1 clicks the second button. Questions without
                // options get the free text instead.
                if (Active(Prompt(kind) + "/RatingRow/Rating0")) Player.Click($"{Prompt(kind)}/RatingRow/Rating{option}");
                else Player.Type(Prompt(kind) + "/AnswerInputField", text);
                // In the full-screen view NextButton submits the answer and moves on. In edit mode
                // the same button reads "Speichern" and returns to the review.
                Player.Click(Prompt(kind) + "/NextButton");
            }
        }

        /// <summary>Die aktiven Kinder eines Objekts mit diesem Namen.</summary>
        private static List<GameObject> Children(string path, string name) =>
            Player.Require(path).transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeSelf && g.name == name).ToList();

        /// <summary>Die Wertflüsse der Zeilen einer Übersicht, von oben.</summary>
        private static string[] Rows(string kind) =>
            Children(Overview(kind) + "/Viewport/Content", "Row").Select(r => r.transform.Find("Cell1").GetComponent<TMPro.TMP_Text>().text).ToArray();

        /// <summary>
        /// This is the colour at the start of a flow's line. The tests compare it with the legend
        /// samples rather than with fixed colour values.
        /// </summary>
        private static Color Line(int flow) => Player.Get<Image>($"Flow[{flow}]/LineStart").color;
        private static Color Sample(string name) => Player.Get<Image>("MapLegend/" + name).color;

        /// <summary>Verlässt das Terminal (speichert), loggt neu ein und öffnet das Terminal wieder.</summary>
        private void Again(string name)
        {
            // Escape leaves the terminal, and leaving is what posts the answers, as the
            // save-failure test shows. The fresh login and reopened terminal then show what was
            // actually stored.
            Player.Key(KeyCode.Escape);
            LogInAgain(name);
            OpenTerminal();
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
            // A flow coming into you opens the impact questionnaire at question 1 of 8.
            Assert.Equal("Frage 1 von 8", Text(Prompt("Impact") + "/Progress"));
            Player.Type(Prompt("Impact") + "/AnswerInputField", "Ich plane damit meine Woche.");
            Player.Click(Prompt("Impact") + "/NextButton");
            Player.Key(KeyCode.Tab); // der Bogen dockt im Wirkungs-Panel an
            Assert.False(Active(Prompt("Impact")));
            // After docking, the progress sits under Header and the position is kept, so question
            // 2 follows the answer typed into question 1.
            Assert.Equal("Frage 2 von 8", Text(Docked("Impact") + "/Header/Progress"));
            // Rating2 on question index 1 is stored as "2" and is read back below as Values[1].
            Player.Click(Docked("Impact") + "/Viewport/Content/RatingRow/Rating2");
            // In the docked view the Footer acts as the next button.
            Player.Click(Docked("Impact") + "/Footer");
            // A second Tab brings the full-screen prompt back, so AnswerRest, which watches only
            // that prompt, can finish the remaining questions.
            Player.Key(KeyCode.Tab);
            AnswerRest("Impact", 1);

            // Once all eight questions are answered, the review opens with the flow's label as its
            // title and one card per question.
            Assert.Equal("Rat", Text(Review("Impact") + "/Title"));
            Assert.Equal(8, Children(Review("Impact") + "/Viewport/Content", "Card").Count);
            // Card[3] is question index 2. Clicking it reopens the prompt on that question in edit
            // mode.
            Player.Click(Review("Impact") + "/Viewport/Content/Card[3]");
            Assert.Equal("Speichern", Text(Prompt("Impact") + "/NextButton/Label"));
            // Question 3 was answered with option 1 by AnswerRest. It is edited here to Rating0,
            // which the chip shows as "negativ" and which is stored as "0" in Values[2].
            Player.Click(Prompt("Impact") + "/RatingRow/Rating0");
            Player.Click(Prompt("Impact") + "/NextButton");
            Assert.Equal("Bewertung: negativ", Text(Review("Impact") + "/Viewport/Content/Card[3]/RatingChip/Label"));
            Player.Click(Review("Impact") + "/CloseButton");

            Player.Click("ImpactOverviewButton/Button");
            // Only the flows into you are listed, in map order. "Ideen" leaves you and is absent.
            Assert.Equal(new[] { "Rat", "Hilfe" }, Rows("Impact"));
            // Row[2] is "Hilfe". Hiding a row and hiding a column are separate, and a single reset
            // restores both.
            Player.Click(Overview("Impact") + "/Viewport/Content/Row[2]/HideRow");
            Player.Click(Overview("Impact") + "/HeaderViewport/HeaderContent/HideColumn5");
            Assert.Equal(new[] { "Rat" }, Rows("Impact"));
            Assert.False(Active(Overview("Impact") + "/HeaderViewport/HeaderContent/HeaderCell5"));
            Player.Click(Overview("Impact") + "/ResetButton");
            Assert.Equal(new[] { "Rat", "Hilfe" }, Rows("Impact"));
            Assert.True(Active(Overview("Impact") + "/HeaderViewport/HeaderContent/HeaderCell5"));
            Player.Click(Overview("Impact") + "/CloseButton");

            // The flow id is read before the new login so the stored row can be matched against
            // it.
            Guid rat = Map.Flows.Single(f => f.Label == "Rat").Id;
            Again("ina");
            // Only "Rat" was answered, so there is exactly one row. Ratings are stored under the
            // question index and free text under 100 plus that index, so question 1's text sits in
            // Values[100].
            var row = Assert.Single(Assert.Single(CurrentInstance().VNAs).ImpactAnalysis.Rows);
            Assert.Equal((rat, "Ich plane damit meine Woche.", "2", "0"), (row.FlowId, row.Values[100], row.Values[1], row.Values[2]));
            Player.Click("ImpactButton");
            Player.Click("Flow[1]"); // alles beantwortet: gleich die Auswertung
            Assert.Equal("Bewertung: negativ", Text(Review("Impact") + "/Viewport/Content/Card[3]/RatingChip/Label"));
            // Card[1] still shows the free text typed into question 1 before logging in again.
            Assert.Equal("Ich plane damit meine Woche.", Text(Review("Impact") + "/Viewport/Content/Card[1]/AnswerBox/Text"));
        }

        [Fact]
        public void Job30_answers_whose_row_could_not_be_added_are_saved_on_the_next_leave()
        {
            AtTerminal("ilka");
            // The map holds only one flow into you, so at most one row can result.
            Place("CollabEntry(Clone)[1]", "400,700", "Schülerin");
            Place("CollabEntry(Clone)[1]", "1000,700", "Lehrerin");
            Link("MapNode(Clone)[2]", "MapNode(Clone)[1]", "Rat");
            Player.Click("ImpactButton");
            Player.Click("Flow[1]");
            AnswerRest("Impact", 1);
            Player.Click(Review("Impact") + "/CloseButton");

            // The base URL and the log sink are saved so both can be restored after the forced
            // failure.
            string url = BaseApiClient.Instance.BaseUrl;
            var before = Debug.Sink;
            // The sink sees every logged line. When the row POST is logged, the base URL is
            // pointed at an unreachable local port, and the test then waits for the save-error
            // message.
            Debug.Sink = (type, line) =>
            {
                // The check needs both the impact-analyses path and "/rows", so other requests
                // logged on the way leave the URL as it is.
                if (line.Contains("POST api/impact-analyses/") && line.Contains("/rows"))
                    BaseApiClient.Instance.BaseUrl = "http://127.0.0.1:1"; // das Backend ist gerade nicht erreichbar
                // Each line is still passed on to the previous sink, so normal logging goes on.
                before(type, line);
            };
            Player.Key(KeyCode.Escape);
            // Frames.Until pumps frames until the save-error message shows up in the log.
            Frames.Until(() => Logged("Fehler beim Speichern einer Wirkungsanalyse-Zeile"));
            // Both values are restored before the next leave, so that leave reaches the backend
            // again.
            Debug.Sink = before;
            BaseApiClient.Instance.BaseUrl = url;
            // The failed row never reached the stored instance.
            Assert.Empty(Assert.Single(CurrentInstance().VNAs).ImpactAnalysis.Rows);

            // Reopening and leaving again posts the answers that were kept from the failed
            // attempt, which leaves exactly one row.
            OpenTerminal();
            Player.Key(KeyCode.Escape);
            Assert.Single(Assert.Single(CurrentInstance().VNAs).ImpactAnalysis.Rows);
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
            // Your own outgoing flow opens the innovation questionnaire at question 1 of 8.
            Assert.Equal("Frage 1 von 8", Text(Prompt("Innovation") + "/Progress"));
            // Rating2 on question index 0 is stored as "2" in Values[0].
            Player.Click(Prompt("Innovation") + "/RatingRow/Rating2");
            Player.Click(Prompt("Innovation") + "/NextButton");
            Player.Key(KeyCode.Tab); // der Bogen dockt im Innovations-Panel an
            Assert.Equal("Frage 2 von 8", Text(Docked("Innovation") + "/Header/Progress"));
            // Question 2 takes both a rating and a text. Its rating is changed later from its
            // card, while "geht schnell" is kept and stored in Values[101].
            Player.Click(Docked("Innovation") + "/Viewport/Content/RatingRow/Rating0");
            Player.Type(Docked("Innovation") + "/Viewport/Content/AnswerInputField", "geht schnell");
            Player.Click(Docked("Innovation") + "/Footer");
            Player.Key(KeyCode.Tab);
            AnswerRest("Innovation", 1, "Wöchentlich Ideen sammeln");

            Assert.Equal("Ideen", Text(Review("Innovation") + "/Title"));
            Assert.Equal(8, Children(Review("Innovation") + "/Viewport/Content", "Card").Count);
            // Editing Card[2] brings the earlier text back into the input field, so only the
            // rating has to change.
            Player.Click(Review("Innovation") + "/Viewport/Content/Card[2]");
            Assert.Equal("Speichern", Text(Prompt("Innovation") + "/NextButton/Label"));
            Assert.Equal("geht schnell", Player.Get<TMPro.TMP_InputField>(Prompt("Innovation") + "/AnswerInputField").text);
            Player.Click(Prompt("Innovation") + "/RatingRow/Rating2");
            Player.Click(Prompt("Innovation") + "/NextButton");
            // For these options Rating2 reads "hoch", while for the impact question Rating0 read
            // "negativ". The chip text follows each question's own options.
            Assert.Equal("Bewertung: hoch", Text(Review("Innovation") + "/Viewport/Content/Card[2]/RatingChip/Label"));
            Player.Click(Review("Innovation") + "/CloseButton");

            Player.Click("InnovationOverviewButton/Button");
            // Only your own flow "Ideen" is listed. "Rat" and "Hilfe" come to you and are absent.
            Assert.Equal(new[] { "Ideen" }, Rows("Innovation"));
            Player.Click(Overview("Innovation") + "/HeaderViewport/HeaderContent/HideColumn4");
            Assert.False(Active(Overview("Innovation") + "/HeaderViewport/HeaderContent/HeaderCell4"));
            // With a single row shown, the path names "Row" without an index.
            Player.Click(Overview("Innovation") + "/Viewport/Content/Row/HideRow");
            Assert.Empty(Rows("Innovation"));
            // Once every row is hidden, the content shows the empty hint instead of rows.
            Assert.Equal("Alle Wertflüsse sind ausgeblendet.", Text(Overview("Innovation") + "/Viewport/Content/EmptyHint"));
            Player.Click(Overview("Innovation") + "/ResetButton");
            Assert.Equal(new[] { "Ideen" }, Rows("Innovation"));
            Assert.True(Active(Overview("Innovation") + "/HeaderViewport/HeaderContent/HeaderCell4"));
            Player.Click(Overview("Innovation") + "/CloseButton");

            Guid ideas = Map.Flows.Single(f => f.Label == "Ideen").Id;
            Again("ivo");
            var row = Assert.Single(Assert.Single(CurrentInstance().VNAs).ValueCreationAnalysis.Rows);
            // Ratings sit under question indices 0 and 1. Texts sit under 100 plus the index: 101
            // for question 2 and 107 for question 8, the last one, which AnswerRest answered.
            Assert.Equal((ideas, "2", "2", "geht schnell", "Wöchentlich Ideen sammeln"), (row.FlowId, row.Values[0], row.Values[1], row.Values[101], row.Values[107]));
            Player.Click("InnovationButton");
            Player.Click("Flow[3]");
            Assert.Equal("Bewertung: hoch", Text(Review("Innovation") + "/Viewport/Content/Card[2]/RatingChip/Label"));
            // Card[8] shows the free text AnswerRest typed into the last question.
            Assert.Equal("Wöchentlich Ideen sammeln", Text(Review("Innovation") + "/Viewport/Content/Card[8]/AnswerBox/Text"));
        }

        // ---------- die Regeln, auf denen die Jobs ruhen ----------

        [Fact]
        public void Flows_are_coloured_complete_or_incomplete_only_for_you_and_only_in_their_analysis_as_the_legend_shows()
        {
            AtTerminal("jan");
            DrawMap();
            var manager = RENRIRENManager.Instance;
            Guid rat = Map.Flows.Single(f => f.Label == "Rat").Id, ideas = Map.Flows.Single(f => f.Label == "Ideen").Id;
            // SolidSample is the legend's plain line colour, which every flow uses on the map
            // view.
            Color plain = Sample("SolidSample");
            Assert.Equal(new[] { plain, plain, plain }, new[] { Line(1), Line(2), Line(3) });

            Player.Click("ImpactButton");
            // In impact mode both flows into you are coloured as incomplete, while your own
            // outgoing "Ideen" stays plain.
            Assert.Equal(new[] { Sample("YouFlowIncompleteSample"), Sample("YouFlowIncompleteSample"), plain }, new[] { Line(1), Line(2), Line(3) });
            var impact = ImpactQuestionData.Load();
            // All impact questions but the last are answered straight through the manager,
            // bypassing the UI. A rating "1" is given only where the question needs one.
            for (int i = 0; i < impact.Count - 1; i++) manager.SetImpactAnswer(rat, i, impact[i].RequiresRating ? "1" : null, "Text");
            // The short wait gives the open view time to pick up the changed answers.
            Player.Wait(0.1f);
            Assert.Equal(Sample("YouFlowIncompleteSample"), Line(1)); // eine Frage ist noch offen
            int last = impact.Count - 1;
            manager.SetImpactAnswer(rat, last, impact[last].RequiresRating ? "1" : null, "Text");
            Player.Wait(0.1f); // die Antwort kam, während die Ansicht offen war
            // "Rat" is now complete, while "Hilfe" was never answered and stays incomplete.
            Assert.Equal(new[] { Sample("YouFlowSample"), Sample("YouFlowIncompleteSample") }, new[] { Line(1), Line(2) });
            // Without this check the previous assertion would also pass if both samples had the
            // same colour.
            Assert.NotEqual(Sample("YouFlowSample"), Sample("YouFlowIncompleteSample"));

            Player.Click("InnovationButton"); // hier zählen deine eigenen Flows und die Innovationsfragen
            // The innovation view flips the rule: only your own outgoing flow is coloured.
            Assert.Equal(new[] { plain, plain, Sample("InnovationFlowIncompleteSample") }, new[] { Line(1), Line(2), Line(3) });
            var innovation = InnovationQuestionSource.Instance;
            // Every innovation question is answered through the source, with rating "0" where one
            // is needed.
            for (int i = 0; i < innovation.Count; i++) innovation.SetAnswer(ideas, i, innovation.RequiresRating(i) ? "0" : null, "Text");
            Player.Wait(0.1f);
            Assert.Equal(Sample("InnovationFlowSample"), Line(3));

            // Back on the map view all colouring goes, even though answers exist.
            Player.Click("MapButton");
            Assert.Equal(new[] { plain, plain, plain }, new[] { Line(1), Line(2), Line(3) });
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order.
        /// Corners 0 and 2 are therefore opposite and give the min and max of the rectangle.
        /// </summary>
        private static Rect ScreenRect(GameObject go)
        {
            var corners = new Vector3[4];
            ((RectTransform)go.transform).GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>Ein Bogen zeigt Fortschritt, Frage und ihre Optionen in einer Reihe; mit gate: Weiter erst mit Bewertung bzw. mit Freitext.</summary>
        private static void CheckLayout(string kind, IFlowQuestionSource questions, Action<int> show, string view, string frame, bool gate = false)
        {
            // The full-screen prompt holds its parts directly. The docked view nests them under
            // Viewport/Content, Header and Footer.
            string content = view == Prompt(kind) ? view : view + "/Viewport/Content";
            string progress = view == Prompt(kind) ? view + "/Progress" : view + "/Header/Progress";
            string next = view == Prompt(kind) ? view + "/NextButton" : view + "/Footer";
            for (int i = 0; i < questions.Count; i++)
            {
                int index = i;
                Engine.Run(() => show(index)); // wie ein Klick auf die Karte der Frage: im Frame; am Ende des Frames sind die alten Optionen fort
                // The frame is allowed to end, so the previous question's option buttons are gone
                // before the row is counted.
                Player.Frame();
                if (view != Prompt(kind)) Player.Key(KeyCode.Tab); // der Bogen öffnet vollflächig; TAB dockt ihn an
                // The expected text follows the selected locale. Index 0 of 8 questions reads
                // "Frage 1 von 8" in German and "Question 1 of 8" otherwise.
                Assert.Equal(LocalizationSettings.SelectedLocale.Identifier.Code == "de" ? $"Frage {i + 1} von {questions.Count}" : $"Question {i + 1} of {questions.Count}", Text(progress));
                Assert.Equal(questions.GetBody(i), Text(content + "/Question"));
                // Inactive children are ignored, so only the buttons shown for this question
                // count.
                var buttons = Player.Require(content + "/RatingRow").transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeSelf).ToList();
                string[] options = questions.GetOptions(i);
                Assert.Equal(options, buttons.Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text).ToArray());
                // Labels must match the options in order and names must run Rating0 to
                // Rating(n-1), so a button's position equals the rating index that gets stored.
                Assert.Equal(Enumerable.Range(0, options.Length).Select(o => "Rating" + o), buttons.Select(b => b.name));
                // The frame is the area every button must fit into. It is the prompt itself when
                // full-screen and the kind's empty panel when docked.
                Rect area = ScreenRect(Player.Require(frame));
                var rects = buttons.Select(ScreenRect).ToList();
                for (int b = 0; b < rects.Count; b++)
                {
                    Assert.True(area.Contains(rects[b].min) && area.Contains(rects[b].max), $"{kind} {i + 1}: {buttons[b].name} {rects[b]} liegt nicht in {area}");
                    // Each button must start at or after the previous one's right edge, with the
                    // same vertical centre. For example, a button starting at x=200 after one
                    // ending at x=190 passes.
                    if (b > 0) Assert.True(rects[b].xMin >= rects[b - 1].xMax && Mathf.Approximately(rects[b].center.y, rects[b - 1].center.y), $"{kind} {i + 1}: Optionen überlappen oder stehen nicht in einer Reihe");
                }
                if (!gate) continue;
                // Whitespace-only text does not count as an answer, so the next button stays
                // disabled.
                Player.Type(content + "/AnswerInputField", "   ");
                Assert.False(Player.Get<Button>(next).interactable);
                if (options.Length > 0)
                {
                    // On a rated question text alone is not enough, and only clicking the last
                    // option enables next. On a question without options, real text is enough.
                    Player.Type(content + "/AnswerInputField", "Begründung");
                    Assert.False(Player.Get<Button>(next).interactable); // Text ersetzt keine Bewertung
                    Player.Click($"{content}/RatingRow/Rating{options.Length - 1}");
                }
                else Player.Type(content + "/AnswerInputField", "Begründung");
                Assert.True(Player.Get<Button>(next).interactable);
            }
        }

        [Fact]
        public void Each_question_shows_its_options_side_by_side_inside_its_view_in_both_languages_and_next_waits_for_the_answer_it_needs()
        {
            AtTerminal("kim");
            DrawMap();
            Guid help = Map.Flows.Single(f => f.Label == "Hilfe").Id, ideas = Map.Flows.Single(f => f.Label == "Ideen").Id;
            var impact = ImpactQuestionData.Load();
            Assert.All(impact.questions, q => Assert.Equal(q.options.de.Length, q.options.en.Length)); // gespeichert wird der Index
            var impactQuestions = new ImpactSource(impact);
            // The selected locale is set globally in turn for each available locale. The gate and
            // the docked layout are checked only in German, so other locales test only the
            // full-screen layout.
            foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
            {
                LocalizationSettings.SelectedLocale = locale;
                Player.Click("ImpactButton");
                bool german = locale.Identifier.Code == "de";
                // For the full-screen layout the prompt is both the view and the frame its buttons
                // must fit into.
                CheckLayout("Impact", impactQuestions, i => ImpactFlowPrompt.Show(help, i), Prompt("Impact"), Prompt("Impact"), gate: german);
                if (german) CheckLayout("Impact", impactQuestions, i => ImpactFlowPrompt.Show(help, i), Docked("Impact"), "ImpactEmptyPanel");
                ImpactFlowPrompt.Close();

                Player.Click("InnovationButton");
                var innovation = InnovationQuestionSource.Instance;
                CheckLayout("Innovation", innovation, i => InnovationFlowPrompt.Show(ideas, i), Prompt("Innovation"), Prompt("Innovation"), gate: german);
                if (german) CheckLayout("Innovation", innovation, i => InnovationFlowPrompt.Show(ideas, i), Docked("Innovation"), "InnovationEmptyPanel");
                InnovationFlowPrompt.Close();
            }
        }

        /// <summary>Die Wirkungsfragen durch dieselbe Schnittstelle wie die Innovationsfragen gesehen (nur für die Prüfung des Layouts).</summary>
        private sealed class ImpactSource : IFlowQuestionSource
        {
            /// <summary>
            /// The adapter lets CheckLayout run the same checks on impact questions. Bodies and
            /// options come from the loaded data, while ratings, texts and answers go through the
            /// manager.
            /// </summary>
            private readonly ImpactQuestionData data;
            public ImpactSource(ImpactQuestionData data) => this.data = data;
            public int Count => data.Count;
            public string PlaceholderKey => "impact_answer_placeholder";
            public string GetBody(int index) => data[index].Body;
            public bool RequiresRating(int index) => data[index].RequiresRating;
            public string[] GetOptions(int index) => data[index].Options;
            /// <summary>
            /// Every impact question counts as required in this adapter.
            /// </summary>
            public bool IsAnswerOptional(int index) => false;
            public bool IsAnswered(Guid flowId, int index) => ImpactQuestionData.IsAnswered(data[index], flowId, index);
            public bool IsComplete(Guid flowId) => data.IsComplete(flowId);
            public string GetRating(Guid flowId, int index) => RENRIRENManager.Instance.GetImpactRating(flowId, index);
            public string GetText(Guid flowId, int index) => RENRIRENManager.Instance.GetImpactText(flowId, index);
            public void SetAnswer(Guid flowId, int index, string ratingIndex, string text) => RENRIRENManager.Instance.SetImpactAnswer(flowId, index, ratingIndex, text);
        }

        /// <summary>Wo eine Zelle in ihrer Zeile bzw. im Kopf beginnt.</summary>
        private static float X(string path) => ((RectTransform)Player.Require(path).transform).anchoredPosition.x;

        [Fact]
        public void The_overviews_list_only_your_incoming_or_your_own_old_flows_and_hidden_rows_and_columns_stay_hidden_until_reset()
        {
            AtTerminal("lea");
            DrawMap();
            Link("MapNode(Clone)[2]", "MapNode(Clone)[3]", "Tausch"); // zwischen Berta und Carl, nicht deiner
            var manager = RENRIRENManager.Instance;
            // The new flow leaves you but is flagged as new. It is missing from the impact
            // overview because it is not incoming, and missing from the innovation overview, which
            // lists only old flows.
            manager.AddFlow(manager.YouRoleId, Map.Roles[2].Id, "Neu", true, isNew: true); // aus den Fragen nach neuen Flows

            Player.Click("ImpactButton");
            Player.Click("ImpactOverviewButton/Button");
            Assert.Equal(new[] { "Rat", "Hilfe" }, Rows("Impact"));
            string header = Overview("Impact") + "/HeaderViewport/HeaderContent/";
            // The x positions of column 5, in the header and in a row, are noted before hiding so
            // it can be checked that column 6 moves into that place.
            float column5 = X(header + "HeaderCell5"), cell5 = X(Overview("Impact") + "/Viewport/Content/Row/Rating5");
            Player.Click(header + "HideColumn5");
            Assert.False(Active(header + "HeaderCell5"));
            // Find returning null shows that the hidden column's cells are gone from every row,
            // not just deactivated.
            Assert.All(Children(Overview("Impact") + "/Viewport/Content", "Row"), r => Assert.Null(r.transform.Find("Rating5")));
            Assert.Equal(column5, X(header + "HeaderCell6"), 0.5f); // die folgenden Spalten rücken nach, im Kopf und in den Zeilen
            Assert.Equal(cell5, X(Overview("Impact") + "/Viewport/Content/Row/Rating6"), 0.5f);
            // Row[1] is "Rat".
            Player.Click(Overview("Impact") + "/Viewport/Content/Row[1]/HideRow");
            Assert.Equal(new[] { "Hilfe" }, Rows("Impact"));
            Player.Click(Overview("Impact") + "/CloseButton");
            Player.Click("ImpactOverviewButton/Button"); // ausgeblendet bleibt ausgeblendet
            Assert.Equal(new[] { "Hilfe" }, Rows("Impact"));
            Assert.False(Active(header + "HeaderCell5"));
            Player.Click(Overview("Impact") + "/Viewport/Content/Row/HideRow");
            // With every row hidden the empty hint shows its localised text.
            Assert.Equal(T("impact_overview_all_hidden"), Text(Overview("Impact") + "/Viewport/Content/EmptyHint"));
            Player.Click(Overview("Impact") + "/ResetButton");
            Assert.Equal(new[] { "Rat", "Hilfe" }, Rows("Impact"));
            // After the reset, column 5 is back at its original x position.
            Assert.Equal(column5, X(header + "HeaderCell5"), 0.5f);
            Player.Click(Overview("Impact") + "/CloseButton");

            Player.Click("InnovationButton");
            Player.Click("InnovationOverviewButton/Button");
            Assert.Equal(new[] { "Ideen" }, Rows("Innovation"));
            // The second cell of your own flow's row names you as the source.
            Assert.Equal(T("you"), Text(Overview("Innovation") + "/Viewport/Content/Row/Cell2"));
            Player.Click(Overview("Innovation") + "/CloseButton");
        }
    }
}
