/*
 * Builds the room-4 terminal and the screen-space interface it opens, then hands each piece to its
 * controller through chained Set calls that name the field. BuildTerminal lays out the canvas, the
 * terminal collider, the navigator, the map viewport, the collaborator list and the tutorial
 * panel. It calls BuildRolePrompt and BuildFlowPrompt in between, and both of those share
 * PromptPanel for the title, input field and two buttons. The node and list-entry templates sit
 * under one inactive holder, so they stay hidden. Sibling order on the canvas decides what draws
 * on top.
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
            // ---------- Raum 4: das Terminal und das RENRIREN-Werkzeug ----------

            /// <summary>
            /// Das Terminal (E: TerminalInteraction) und die Oberfläche, die es öffnet: ein Bildschirm-Canvas mit den vier
            /// Navigator-Knöpfen (RENRIRENViewController), der Frage, der Map (MapController, MapPanZoom, Knoten-Vorlage),
            /// der Kollaborateurs-Liste (CollabListView), den Rollen- und Flow-Dialogen und dem Tutorial-Panel
            /// (RENRIRENTutorialGuideManager). Dazu der RENRIRENManager, der Map und Analysen lädt und speichert.
            /// </summary>
            private void BuildTerminal()
            {
                // Sorting order 10 draws this overlay above any Screen Space Overlay canvas with a
                // lower order.
                var canvas = Canvas("RENRIRENCanvas");
                canvas.sortingOrder = 10;
                Transform ui = canvas.transform;

                // The box spans x 1.3..2.3, y 3..4.3 and z 11.8..12.3, so it stands 1.3 m high on
                // the upper floor inside Raum 4 (z 8..15).
                var terminal = Box("Terminal", new Vector3(1.3f, Upper, 11.8f), new Vector3(2.3f, Upper + 1.3f, 12.3f));
                terminal.tag = InteractTag;
                terminal.AddComponent<TerminalInteraction>().Set("renrirenUIRoot", canvas.gameObject).Set("playerHUD", hud);
                Point("TerminalSpot", new Vector3(1.76f, Upper, 10.83f));

                // Navigator oben: Map, Wertaustausch, Wirkung, Innovation
                var navigator = CreateRect(ui, "Navigator", new Vector2(0f, 490f), new Vector2(1400f, 70f));
                // The array order is binding: indices 0..3 become the map, exchange, impact and
                // innovation button fields of the view controller, so reordering the array rewires
                // them.
                var views = new[] { ("MapButton", "renriren_nav_map"), ("ExchangeButton", "renriren_nav_exchange"), ("ImpactButton", "renriren_nav_impact"), ("InnovationButton", "renriren_nav_innovation") };
                var navButtons = new Button[4];
                // Centres at x -525, -175, 175 and 525 with a width of 330 px leave 20 px between
                // the buttons and span -690..690 of the 1400 px navigator.
                for (int i = 0; i < 4; i++)
                    navButtons[i] = Button(navigator, views[i].Item1, new Vector2(-525f + 350f * i, 0f), new Vector2(330f, 60f), views[i].Item2);
                // The question line has no localisation key; at the end of BuildTerminal it goes
                // to RENRIRENManager.
                var question = Text(ui, "Question", new Vector2(0f, 420f), new Vector2(1600f, 50f), null, 30f);

                // Die Map links, mit verschiebbarem Inhalt und der Knoten-Vorlage
                var viewport = CreateRect(ui, "MapViewport", new Vector2(-210f, -60f), new Vector2(1440f, 880f));
                // The viewport spans x -930..510 and y -500..380 of the 1920×1080 reference area,
                // and its Image stays a raycast target.
                viewport.gameObject.AddComponent<Image>().color = new Color(0.96f, 0.96f, 0.94f);
                viewport.gameObject.AddComponent<RectMask2D>();
                var content = CreateRect(viewport, "Content", Vector2.zero, new Vector2(1440f, 880f));
                // The 4000 px tile image has raycastTarget off, so pointer hits over the map land
                // on the viewport's Image instead.
                var background = CreateRect(content, "Tiles", Vector2.zero, new Vector2(4000f, 4000f)).gameObject.AddComponent<RawImage>();
                background.raycastTarget = false;
                viewport.gameObject.AddComponent<MapPanZoom>().Set("content", content).Set("tiledBackground", background);

                // The holder is inactive and outside the canvas, so the node and list-entry
                // templates under it are inactive in the hierarchy and never shown.
                var prefabs = new GameObject("RENRIRENPrefabs");
                prefabs.SetActive(false);
                // Map-node template: a 100×100 background, an 80 px preview, the name above at y
                // 68, the role below at y -66 and a remove button at (45, 45).
                var node = CreateRect(prefabs.transform, "MapNode", Vector2.zero, new Vector2(100f, 100f));
                var nodeImage = node.gameObject.AddComponent<Image>();
                var nodePreview = CreateRect(node, "Preview", Vector2.zero, new Vector2(80f, 80f)).gameObject.AddComponent<RawImage>();
                nodePreview.raycastTarget = false;
                var nodeName = Text(node, "Name", new Vector2(0f, 68f), new Vector2(240f, 40f), null, 30f);
                var nodeRole = Text(node, "Role", new Vector2(0f, -66f), new Vector2(240f, 30f), null, 22f);
                var remove = Button(node, "RemoveButton", new Vector2(45f, 45f), new Vector2(28f, 28f), null);
                // The label has no key, so its text is set directly. The argument true is needed
                // because the template is under an inactive holder, and without it
                // GetComponentInChildren skips inactive children.
                remove.GetComponentInChildren<TMP_Text>(true).text = "×";
                node.gameObject.AddComponent<MapNodeView>().Set("nameText", nodeName).Set("roleText", nodeRole).Set("background", nodeImage)
                    .Set("preview", nodePreview).Set("removeButton", remove);

                var colours = new List<MapController.CollabColorMapping>();
                // Copies the material name and colour of each CollabColors tuple into the mapping
                // list and drops the third item.
                foreach (var (material, color, _) in CollabColors) colours.Add(new MapController.CollabColorMapping { materialName = material, color = color });
                var map = viewport.gameObject.AddComponent<MapController>().Set("viewport", viewport).Set("content", content)
                    .Set("nodePrefab", node.gameObject).Set("collabColors", colours);

                // Die Kollaborateurs-Liste rechts: von hier werden Rollen auf die Map gezogen
                var list = CreateRect(ui, "CollabPanel", new Vector2(740f, -60f), new Vector2(400f, 880f));
                // The collaborator panel spans x 540..940, leaving 30 px between it and the map
                // viewport.
                list.gameObject.AddComponent<Image>().color = new Color(0.9f, 0.92f, 0.95f);
                var entries = CreateRect(list, "Entries", new Vector2(0f, 0f), new Vector2(380f, 860f));
                entries.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 10f;
                var emptyHint = Text(list, "EmptyHint", Vector2.zero, new Vector2(360f, 120f), "collab_list_empty", 26f).gameObject;
                // The list-entry template is kept beside the node template: 360×90, with an 80 px
                // preview on the left and the name to its right.
                var entry = CreateRect(prefabs.transform, "CollabEntry", Vector2.zero, new Vector2(360f, 90f));
                entry.gameObject.AddComponent<Image>();
                var entryPreview = CreateRect(entry, "Preview", new Vector2(-130f, 0f), new Vector2(80f, 80f)).gameObject.AddComponent<RawImage>();
                entryPreview.raycastTarget = false;
                var entryName = Text(entry, "Name", new Vector2(50f, 0f), new Vector2(240f, 80f), null, 28f);
                entry.gameObject.AddComponent<CollabListEntry>().Set("nameText", entryName).Set("preview", entryPreview);
                list.gameObject.AddComponent<CollabListView>().Set("entryContainer", entries).Set("entryPrefab", entry.gameObject).Set("emptyStateHint", emptyHint);

                var views2 = navigator.gameObject.AddComponent<RENRIRENViewController>().Set("mapButton", navButtons[0]).Set("exchangeButton", navButtons[1])
                    .Set("impactButton", navButtons[2]).Set("innovationButton", navButtons[3]).Set("mapPanel", viewport.gameObject).Set("collabPanel", list.gameObject);

                // The prompts are later siblings than the map and list, and the tutorial panel
                // comes after them, so within this canvas each one draws over everything built
                // before it.
                BuildRolePrompt(ui);
                BuildFlowPrompt(ui);

                // Das Tutorial-Panel mit dem Portrait des Guides
                var panel = CreateRect(ui, "TutorialPanel", new Vector2(-560f, -380f), new Vector2(760f, 240f));
                // The panel background takes no raycasts, so clicks on the map where the panel
                // overlaps it (x -940..-180, y -500..-260) still reach the map.
                panel.gameObject.AddComponent<Image>().raycastTarget = false;
                var portrait = CreateRect(panel, "Portrait", new Vector2(-290f, 0f), new Vector2(160f, 160f)).gameObject.AddComponent<RawImage>();
                portrait.raycastTarget = false;
                var tutorialTitle = Text(panel, "Title", new Vector2(90f, 80f), new Vector2(560f, 50f), null, 32f);
                var tutorialBody = Text(panel, "Body", new Vector2(90f, -30f), new Vector2(560f, 160f), null, 24f);
                // The guide manager is not under the canvas, so activating or deactivating the
                // canvas object leaves it untouched.
                var guide = new GameObject("RENRIRENTutorialGuideManager");
                var voice = guide.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                guide.AddComponent<RENRIRENTutorialGuideManager>().Set("tutorialPanel", panel.gameObject).Set("guidePortraitImage", portrait)
                    .Set("titleText", tutorialTitle).Set("bodyText", tutorialBody).Set("tutorialAudioSource", voice);

                new GameObject("RENRIRENManager").AddComponent<RENRIRENManager>().Set("questionText", question);
            }

            /// <summary>Der Dialog für den Rollennamen (RolePromptController); seine Texte setzt er selbst.</summary>
            private static void BuildRolePrompt(Transform ui)
            {
                // The holder covers the full 1920×1080 reference area and carries only the
                // controller; the visible dialog is the 700×360 panel inside it.
                var holder = CreateRect(ui, "RolePrompt", Vector2.zero, new Vector2(1920f, 1080f));
                var panel = PromptPanel(holder, "Panel", out TMP_Text title, out TMP_InputField field, out Button confirm, out Button cancel);
                // The cast and the label lookups depend on PromptPanel. Ui.InputField sets
                // field.placeholder to a TextMeshProUGUI, and each button's only TMP text is its
                // label child.
                holder.gameObject.AddComponent<RolePromptController>().Set("panel", panel).Set("inputField", field).Set("confirmButton", confirm)
                    .Set("cancelButton", cancel).Set("titleText", title).Set("placeholderText", (TMP_Text)field.placeholder)
                    .Set("confirmLabel", confirm.GetComponentInChildren<TMP_Text>()).Set("cancelLabel", cancel.GetComponentInChildren<TMP_Text>());
            }

            /// <summary>Der Dialog für einen neuen Flow: Name und "formell" (FlowPromptController).</summary>
            private static void BuildFlowPrompt(Transform ui)
            {
                var holder = CreateRect(ui, "FlowPrompt", Vector2.zero, new Vector2(1920f, 1080f));
                var panel = PromptPanel(holder, "Panel", out TMP_Text title, out TMP_InputField field, out Button confirm, out Button cancel);
                // The toggle band at y -65..-15 fits between the input field (y 8..72) and the
                // buttons (y -160..-100).
                var toggleRect = CreateRect(panel.transform, "FormalToggle", new Vector2(0f, -40f), new Vector2(400f, 50f));
                var toggle = toggleRect.gameObject.AddComponent<Toggle>();
                toggle.targetGraphic = toggleRect.gameObject.AddComponent<Image>();
                // The formal option starts switched on.
                toggle.isOn = true;
                var formal = Text(toggleRect, "Label", Vector2.zero, new Vector2(380f, 50f), null, 26f);
                holder.gameObject.AddComponent<FlowPromptController>().Set("panel", panel).Set("inputField", field).Set("formalToggle", toggle)
                    .Set("confirmButton", confirm).Set("cancelButton", cancel).Set("titleText", title).Set("placeholderText", (TMP_Text)field.placeholder)
                    .Set("formalLabel", formal).Set("confirmLabel", confirm.GetComponentInChildren<TMP_Text>()).Set("cancelLabel", cancel.GetComponentInChildren<TMP_Text>());
            }

            /// <summary>
            /// Builds the dialog body shared by both prompts and returns it. Title, field and
            /// buttons come back through out parameters, so a caller can add its own controls to
            /// the panel before wiring its controller.
            /// </summary>
            private static GameObject PromptPanel(Transform holder, string name, out TMP_Text title, out TMP_InputField field, out Button confirm, out Button cancel)
            {
                // Because the panel is 360 high, y runs -180..180. The title sits at 130, the
                // field at 40, and confirm (x 150, right) and cancel (x -150, left) both at -130.
                var panel = CreateRect(holder, name, Vector2.zero, new Vector2(700f, 360f));
                panel.gameObject.AddComponent<Image>();
                title = Text(panel, "Title", new Vector2(0f, 130f), new Vector2(640f, 60f), null, 34f);
                field = InputField(panel, "InputField", new Vector2(0f, 40f), new Vector2(600f, 64f), null);
                confirm = Button(panel, "ConfirmButton", new Vector2(150f, -130f), new Vector2(240f, 60f), null);
                cancel = Button(panel, "CancelButton", new Vector2(-150f, -130f), new Vector2(240f, 60f), null);
                return panel.gameObject;
            }
        }
    }
}
