/*
 * Drives the collaborator-name prompt the way a player would. Each test adds an EventSystem, shows
 * the prompt inside Engine.Run, advances two frames, and then checks the title text, the input
 * focus and which callback fired. Clicks go through Click, which raycasts at the button's
 * position, so a button covered by another element would not get the click. The second test
 * switches the selected locale and switches it back to "de" in a finally block, so the change is
 * undone even when an assertion fails.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class PromptTests
    {
        /// <summary>
        /// Single throws when no component or more than one component of type T has this name, so
        /// the names looked up here must be unique in the scene.
        /// </summary>
        private static T Find<T>(string name) where T : Component =>
            Object.FindObjectsOfType<T>().Single(c => c.name == name);

        private static void Click(GameObject target)
        {
            // Wie ein Mausklick: der oberste Treffer unter der Bildschirmposition des Ziels bekommt den Klick.
            var rt = (RectTransform)target.transform;
            // The transform's world position is used as the pointer's screen position, and the
            // left button is set so click handlers treat it as a normal click.
            var data = new PointerEventData(EventSystem.current) { position = rt.position, button = PointerEventData.InputButton.Left };
            var hits = new System.Collections.Generic.List<RaycastResult>();
            // RaycastAll sorts its results front to back, so hits[0] is the topmost element; if
            // nothing is hit, indexing hits[0] throws and the test fails.
            EventSystem.current.RaycastAll(data, hits);
            // ExecuteHierarchy walks up from the hit object to the first click handler, so a hit
            // on a button's child label still reaches the button.
            ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
        }

        [Fact]
        public void CollabNamePrompt_shows_its_texts_and_confirms_the_trimmed_name()
        {
            Frames.Fresh();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            string confirmed = null;
            Engine.Run(() => CollabNamePrompt.Show(name => confirmed = name));
            Frames.Run(2);

            Assert.False(string.IsNullOrEmpty(Find<TextMeshProUGUI>("Title").text));
            // Guards against the localization lookup returning its missing-entry text in place of
            // a real title.
            Assert.DoesNotContain("No translation", Find<TextMeshProUGUI>("Title").text);
            var input = Object.FindObjectOfType<TMP_InputField>();
            Assert.True(input.isFocused);

            // The typed name is padded with spaces on both sides, so the equality check below only
            // passes if the prompt trims the name before handing it to the callback.
            input.Type("  Anna  ");
            Click(Find<Button>("ConfirmButton").gameObject);
            Assert.Equal("Anna", confirmed);
            // Confirming must also tear the prompt down, leaving no input field in the scene.
            Assert.Null(Object.FindObjectOfType<TMP_InputField>());
        }

        [Fact]
        public void CollabNamePrompt_follows_the_language_and_cancel_does_not_confirm()
        {
            Frames.Fresh();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            bool cancelled = false;
            string confirmed = null;
            Engine.Run(() => CollabNamePrompt.Show(name => confirmed = name, () => cancelled = true));
            Frames.Run(2);
            // The German title is captured before the switch so it can be compared with the
            // English title.
            string german = Find<TextMeshProUGUI>("Title").text;
            // First throws if no locale has the code "en", which fails the test before the try
            // block is entered.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.First(l => l.Identifier.Code == "en");
            try
            {
                // The prompt stays open and is not shown again, so the title must update live when
                // the locale changes.
                Assert.NotEqual(german, Find<TextMeshProUGUI>("Title").text);
                Click(Find<Button>("CancelButton").gameObject);
                Assert.True(cancelled);
                Assert.Null(confirmed);
            }
            finally
            {
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.First(l => l.Identifier.Code == "de");
            }
        }
    }
}
