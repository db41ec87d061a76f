using System.Collections.Generic;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.UI;
using static Play.Ui;

namespace Play
{
    public static partial class Tool
    {
        private sealed partial class World
        {
            // ---------- Die Kollaborateur-Ecke (Raum 4, Westseite) ----------

            /// <summary>Die Farben der Kollaborateure: Name des Materials (so gespeichert, wie ToolInstanceManager es unter
            /// Resources/Materials/avatarmaterials lädt), Farbe des Knopfs, Name des Knopfs.</summary>
            private static readonly (string material, Color color, string button)[] CollabColors =
            {
                ("Blue", new Color(0.2f, 0.4f, 0.9f), "BlueButton"),
                ("Blue 3", new Color(0.45f, 0.75f, 1f), "Blue3Button"),
                ("Red", new Color(0.85f, 0.2f, 0.2f), "RedButton"),
                ("Green", new Color(0.25f, 0.7f, 0.3f), "GreenButton"),
            };

            /// <summary>
            /// Das Modell (targetModel) auf einem Sockel in der Südwestecke, daneben an der Südwand das Canvas "CollabStation"
            /// mit dem ModelMaterialChanger: ein Knopf je Farbe (Image.material = die Farbe, so findet der Changer sie) und
            /// "Erstellen" (createButton, ruft OnCreateButtonClicked). Die Klone stehen an den Spawnpunkten entlang der
            /// Westwand, über ihnen ein Namensschild aus der Vorlage "NameBillboard"; den Namen fragt CollabNamePrompt ab.
            /// </summary>
            private void BuildCollabCorner()
            {
                var corner = new GameObject("CollabCorner").transform;
                corner.SetParent(root, false);

                // Das Modell auf dem Sockel, zum Raum gedreht; ein Körper (MeshRenderer), dessen Höhe das Namensschild bestimmt
                Box("Plinth", new Vector3(-5.7f, Upper, 8.6f), new Vector3(-4.9f, Upper + 0.3f, 9.4f), corner);
                var model = new GameObject("TargetModel");
                model.transform.SetParent(corner, false);
                model.transform.SetPositionAndRotation(new Vector3(-5.3f, Upper + 0.3f, 9f), Quaternion.Euler(0f, 90f, 0f));
                var body = new GameObject("Body");
                body.transform.SetParent(model.transform, false);
                body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                body.transform.localScale = new Vector3(0.6f, 1.8f, 0.6f);
                body.AddComponent<MeshRenderer>().sharedMaterial =
                    new Material(Shader.Find("Standard")) { name = "DefaultMaterial", color = new Color(0.8f, 0.8f, 0.8f) };

                // Fünf Plätze für Klone an der Westwand, Blick in den Raum
                var spawnPoints = new List<Transform>();
                for (int i = 0; i < 5; i++) spawnPoints.Add(Point("CollabSpawn_" + i, new Vector3(-5.3f, Upper, 10f + i), 90f));

                // Die Vorlage des Namensschilds (wie ein Prefab: inaktiv gehalten, aktiv geklont)
                var prefabs = new GameObject("CollabPrefabs");
                prefabs.SetActive(false);
                var nameplate = WorldCanvas(prefabs.transform, "NameBillboard", Vector3.zero, Quaternion.identity, new Vector2(120f, 30f), raycaster: false);
                nameplate.gameObject.AddComponent<Image>().raycastTarget = false;
                Text(nameplate.transform, "Text", Vector2.zero, new Vector2(120f, 30f), null, 16f);

                // Das Canvas an der Südwand, Vorderseite nach Norden: Farbknöpfe und "Erstellen"
                var station = WorldCanvas(corner, "CollabStation", new Vector3(-4.1f, Upper + 1.4f, 8.15f), Quaternion.identity, new Vector2(120f, 80f));
                Text(station.transform, "Title", new Vector2(0f, 28f), new Vector2(110f, 16f), "collab_station_title", 9f);
                for (int i = 0; i < CollabColors.Length; i++)
                {
                    var swatch = CreateRect(station.transform, CollabColors[i].button, new Vector2(-42f + 28f * i, 2f), new Vector2(20f, 20f)).gameObject;
                    var image = swatch.AddComponent<Image>();
                    image.color = CollabColors[i].color;
                    image.material = new Material(Shader.Find("Standard")) { name = CollabColors[i].material, color = CollabColors[i].color };
                    swatch.AddComponent<Button>().targetGraphic = image;
                }
                var changer = station.gameObject.AddComponent<ModelMaterialChanger>();
                var create = Button(station.transform, "CreateButton", new Vector2(0f, -25f), new Vector2(60f, 16f), "collab_create", changer.OnCreateButtonClicked);
                create.GetComponentInChildren<TMPro.TextMeshProUGUI>().fontSize = 9f;
                changer.targetModel = model;
                changer.spawnPoints = spawnPoints;
                changer.nameBillboardPrefab = nameplate.gameObject;
                changer.Set("createButton", create);
            }
        }
    }
}
