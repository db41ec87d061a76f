using ConsolePlayer;
using DrawingSystem;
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
            // ---------- Raum 4, Ostseite: Zeichentisch, Pinnwand, Pflanze ----------

            /// <summary>Seitenlänge eines Bildes in Metern (das Sprite hat 1024 Pixel zu 100 je Einheit, also 10,24 Einheiten).</summary>
            private const float PictureSize = 0.64f;

            /// <summary>
            /// Der Zeichentisch an der Nordwand: darauf das Bild (Tag "collabPicture", Drawing2DTool auf seiner Zeichenfläche),
            /// daneben drei Stifte (Brush; E nimmt einen und schaltet den Zeichenmodus), darüber der Kamera-Anker, der von oben
            /// auf das Blatt schaut; die Vorlagen sind leere Texturen (Pfeiltasten im Zeichenmodus). An der Ostwand die Pinnwand
            /// (ein getragenes Bild hängt E dort auf, PrepareHanging) mit dem Namens-Canvas; "Bestätigen" ruft ConfirmHang,
            /// das ein frisches Bild aus der Vorlage an den Tisch legt. In der Südostecke die Pflanze (PlantPickup, Demo-Ende).
            /// </summary>
            private void BuildDrawingRoom()
            {
                var corner = new GameObject("DrawingCorner").transform;
                corner.SetParent(root, false);

                Box("DrawingTable", new Vector3(5.2f, Upper, 13.6f), new Vector3(6.8f, Upper + 0.8f, 14.6f), corner);
                var anchor = new GameObject("DrawingCameraAnchor").transform;
                anchor.SetParent(corner, false);
                // Euler(90, 0, 0) turns forward to -Y. The anchor looks straight down from 0.75 m
                // above the table top, at the same x and z as PictureSpawn.
                anchor.SetPositionAndRotation(new Vector3(5.8f, Upper + 1.55f, 14.1f), Quaternion.Euler(90f, 0f, 0f));

                // Das Blatt liegt mit der Malseite nach oben. PrepareHanging dreht die Wurzel mit Euler(-90, 0, 0) an die Wand
                // (ihr +Y zeigt dann in die Pinnwand): die Malseite liegt darum auf der -Y-Seite der Wurzel, die auf dem
                // Tisch um die Blickachse gewendet ist (Euler(0, 0, 180)). So hängt das Bild aufrecht, Malseite zum Raum.
                var templates = new[] { new Texture2D(512, 512) { name = "Template_1" }, new Texture2D(256, 768) { name = "Template_2" } };
                // Set 0.0026 above the table top. The collider depth 0.08 × 0.0625 = 0.005 m, so
                // its half of 0.0025 puts the sheet's underside just above the table top at Upper
                // + 0.8.
                var spawn = Point("PictureSpawn", new Vector3(5.8f, Upper + 0.8026f, 14.1f));
                spawn.rotation = Quaternion.Euler(0f, 0f, 180f);
                var tool = Picture(corner, "Picture", spawn.position, spawn.rotation, anchor, templates);

                var prefabs = new GameObject("DrawingPrefabs");
                prefabs.SetActive(false);
                // A second picture under the inactive holder, sharing the anchor and templates
                // with the table picture.
                var template = Picture(prefabs.transform, "Picture", Vector3.zero, Quaternion.identity, anchor, templates);

                // Die Stifte rechts neben dem Blatt; ihre Farbe und Größe übernimmt das Werkzeug beim Aufnehmen
                var pens = new[] { ("Pen_Black", Color.black, 6), ("Pen_Red", new Color(0.85f, 0.15f, 0.15f), 10), ("Pen_Blue", new Color(0.15f, 0.3f, 0.85f), 16) };
                for (int i = 0; i < pens.Length; i++)
                {
                    // Pens sit at x 6.35, 6.47 and 6.59, each 4 cm wide, inside the table's 6.8
                    // edge, lying on the table top.
                    float x = 6.35f + 0.12f * i;
                    var pen = Box(pens[i].Item1, new Vector3(x - 0.02f, Upper + 0.8f, 13.75f), new Vector3(x + 0.02f, Upper + 0.84f, 13.95f), corner);
                    pen.tag = InteractTag;
                    var brush = pen.AddComponent<Brush>();
                    brush.drawing2DTool = tool;
                    brush.brushColor = pens[i].Item2;
                    brush.brushSize = pens[i].Item3;
                }
                // Receives the table picture's tool, not the template's.
                camera.GetComponent<PlayerInteraction>().Set("drawingTool", tool);

                BuildPinboard(tool, template, spawn);

                var plant = Box("Plant", new Vector3(6.6f, Upper, 8.8f), new Vector3(7f, Upper + 0.6f, 9.2f));
                plant.tag = InteractTag;
                plant.AddComponent<Rigidbody>();
                plant.AddComponent<PlantPickup>();
            }

            /// <summary>
            /// Ein Bild: die Wurzel (Tag "collabPicture", Rigidbody zum Tragen), darunter die Zeichenfläche (Drawing2DTool mit
            /// SpriteRenderer und BoxCollider, auf Bildgröße skaliert) und unter dem Blatt das Namensschild (ein Text).
            /// </summary>
            private Drawing2DTool Picture(Transform parent, string name, Vector3 position, Quaternion rotation, Transform anchor, Texture2D[] templates)
            {
                var picture = new GameObject(name) { tag = "collabPicture" };
                picture.transform.SetParent(parent, false);
                picture.transform.SetPositionAndRotation(position, rotation);
                picture.AddComponent<Rigidbody>();

                // Die Fläche liegt in der XZ-Ebene der Wurzel: Sprite-Oben = Wurzel +Z, Malseite (Sprite-Vorderseite, -forward) = Wurzel -Y
                var surface = new GameObject("DrawingCanvas") { tag = InteractTag };
                surface.transform.SetParent(picture.transform, false);
                surface.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f);
                // 0.64 / 10.24 = 0.0625, which shrinks the 10.24-unit sprite to 0.64 m.
                surface.transform.localScale = Vector3.one * (PictureSize / 10.24f);
                surface.AddComponent<SpriteRenderer>();
                // The collider is sized in the surface's unscaled units so it covers the sprite.
                // After scaling it is 0.64 × 0.64 × 0.005 m.
                surface.AddComponent<BoxCollider>().size = new Vector3(10.24f, 10.24f, 0.08f);
                var tool = surface.AddComponent<Drawing2DTool>();
                tool.templates = templates;
                tool.drawingCameraAnchor = anchor;
                tool.player = player.GetComponent<PlayerController>();

                var label = WorldCanvas(picture.transform, "NameLabel", Vector3.zero, Quaternion.identity, new Vector2(64f, 8f), raycaster: false);
                // The label sits 0.32 + 0.05 = 0.37 m toward root -Z, 5 cm past the sheet's lower
                // edge, since sprite-top is +Z. The -0.003 puts it on the -Y (paint) side, just
                // past the 0.0025 half-thickness.
                label.transform.localPosition = new Vector3(0f, -0.003f, -PictureSize / 2f - 0.05f);
                label.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                Text(label.transform, "Text", Vector2.zero, new Vector2(64f, 8f), null, 5f);
                return tool;
            }

            /// <summary>Die Pinnwand an der Ostwand (Blick nach Westen) und ihr Namens-Canvas mit dem NameDialogManager.</summary>
            private void BuildPinboard(Drawing2DTool tool, Drawing2DTool template, Transform spawn)
            {
                var board = new GameObject("Pinboard") { tag = InteractTag };
                board.transform.SetParent(root, false);
                // Rotated by -90°, the 0.05 m depth runs along x from 7.85 to 7.9, flat against
                // the east wall face at 7.9 (wall at 8 ± 0.1).
                board.transform.SetPositionAndRotation(new Vector3(7.875f, Upper + 1.5f, 11f), Quaternion.Euler(0f, -90f, 0f));
                // 2 m along z (10..12) and 1.2 m high (Upper + 0.9..2.1).
                board.AddComponent<BoxCollider>().size = new Vector3(2f, 1.2f, 0.05f);

                // Der Namensdialog (Bildschirm-Canvas): PrepareHanging blendet ihn ein, "Bestätigen" hängt das Bild auf
                var canvas = Canvas("PinboardNameCanvas");
                var panel = CreateRect(canvas.transform, "Panel", Vector2.zero, new Vector2(700f, 320f));
                panel.gameObject.AddComponent<Image>();
                Text(panel, "Title", new Vector2(0f, 110f), new Vector2(640f, 60f), "pinboard_name_title", 34f);
                var field = InputField(panel, "InputField", new Vector2(0f, 20f), new Vector2(600f, 64f), "pinboard_name_placeholder");
                // The Pinboard is added before the confirm button so ConfirmHang can be bound to
                // it.
                var pinboard = board.AddComponent<Pinboard>();
                Button(panel, "ConfirmButton", new Vector2(0f, -100f), new Vector2(260f, 60f), "confirm", pinboard.ConfirmHang);
                var dialog = canvas.gameObject.AddComponent<NameDialogManager>();
                dialog.nameInput = field;
                dialog.nameCanvas = canvas;
                canvas.gameObject.SetActive(false);

                pinboard.nameInputCanvas = canvas.gameObject;
                pinboard.nameInputField = field;
                // template is the surface; its parent is the picture root. The prefab is therefore
                // the whole picture, with Rigidbody and name label.
                pinboard.picturePrefab = template.transform.parent.gameObject;
                pinboard.tableSpawnPoint = spawn;
                pinboard.drawingTool = tool;
            }
        }
    }
}
