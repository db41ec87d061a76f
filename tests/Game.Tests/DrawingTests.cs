/*
 * Plays jobs 34 to 36 in room 4. InRoom4 marks the principle 3 and 4 tutorials as done and places
 * the player and guide, and each test adds its own position or flags. The tests pick up objects
 * with E and click with the left mouse button. They then check pixels of the drawing canvas
 * texture, the hung picture and the saved tool instance.
 */
using ConsolePlayer;
using DrawingSystem;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 34-36 in Raum 4: ein Bild malen, es an die Pinnwand hängen, die Pflanze und das Demo-Ende.</summary>
    public class DrawingTests : GameTest
    {
        /// <summary>Der Fortschritt bis in Raum 4 (viertes Prinzip erklärt), der Spieler vor dem Zeichentisch.</summary>
        private static void InRoom4(FullToolInstanceDto dto)
        {
            dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle4TutorialFinished = dto.Principle4CanvasActive = true;
            PlaceAt(dto, 6f, 3f, 12.4f);
            dto.Guide.GuidePosition.Position = new SerializableVector3(-3.6f, 3f, 11.4f);
        }

        [Fact]
        public void Job34_a_pen_starts_drawing_mode_a_click_paints_where_the_crosshair_is_a_template_goes_below_and_E_leaves()
        {
            Arrive("drawa", InRoom4);
            // Remembered so the test can check that leaving drawing mode puts the pen back.
            Vector3 penAt = Player.Find("Pen_Black").transform.position;
            Player.Look("Pen_Black");
            Player.Key(KeyCode.E);
            Player.Wait(0.5f);
            var tool = Player.Get<Drawing2DTool>("Picture/DrawingCanvas");
            // Picking up the pen puts the tool into brush mode and disables PlayerController.
            Assert.True(tool.isBrushHand);
            Assert.False(Player.Get<PlayerController>("Player").enabled);

            // Die Kamera schaut vom Anker senkrecht auf die Blattmitte: dort landet der Punkt, schwarz wie der Stift
            Player.Mouse(0);
            Texture2D texture = Player.Get<SpriteRenderer>("Picture/DrawingCanvas").sprite.texture;
            // Pixel 512,512 turns black while 100,100 stays white, so only the area under the
            // crosshair is painted.
            Assert.Equal(Color.black, texture.GetPixel(512, 512));
            Assert.Equal(Color.white, texture.GetPixel(100, 100));
            // The right arrow brings in a template: the painted dot stays black and pixel 300,300
            // is no longer white.
            Player.Key(KeyCode.RightArrow);
            Assert.Equal(Color.black, texture.GetPixel(512, 512));
            Assert.NotEqual(Color.white, texture.GetPixel(300, 300));

            // After a one-second pause, E leaves drawing mode and restores the player's control.
            Player.Wait(1f);
            Player.Key(KeyCode.E);
            Player.Wait(0.6f);
            Assert.False(tool.isBrushHand);
            Assert.True(Player.Get<PlayerController>("Player").enabled);
            Assert.Equal(penAt, Player.Find("Pen_Black").transform.position);
        }

        [Fact]
        public void Job35_a_picture_carried_to_the_pinboard_hangs_there_with_its_name_and_a_fresh_one_lies_on_the_table()
        {
            Arrive("drawb", InRoom4);
            // E on the canvas picks up the picture, which is then carried to the pinboard.
            Player.Look("DrawingCanvas");
            Player.Key(KeyCode.E);
            Assert.True(Player.Goto("Pinboard"));
            Player.Look("Pinboard");
            Player.Key(KeyCode.E);
            Assert.True(Active("PinboardNameCanvas"));

            Player.Type("PinboardNameCanvas/Panel/InputField", "Sonnenblume");
            Player.Click("PinboardNameCanvas/Panel/ConfirmButton");
            Assert.False(Active("PinboardNameCanvas"));
            Assert.Equal("Sonnenblume", Text("DrawingCorner/Picture/NameLabel/Text"));
            GameObject hung = Player.Find("DrawingCorner/Picture");
            // The hung picture is kinematic and sits at an x between 7.8 and 7.85.
            Assert.True(hung.GetComponent<Rigidbody>().isKinematic);
            Assert.InRange(hung.transform.position.x, 7.8f, 7.85f);

            // A fresh picture with an empty name label replaces the hung one on the table, and the
            // red pen's Drawing2DTool now points at its canvas.
            Assert.True(Active("Picture(Clone)"));
            Assert.Equal("", Text("Picture(Clone)/NameLabel/Text"));
            Assert.Same(Player.Get<Drawing2DTool>("Picture(Clone)/DrawingCanvas"), Player.Get<Brush>("Pen_Red").drawing2DTool);
            Assert.True(Player.Get<PlayerController>("Player").enabled);

            // Der Stift malt jetzt auf das frische Bild
            Assert.True(Player.Goto("Pen_Red"));
            Player.Look("Pen_Red");
            Player.Key(KeyCode.E);
            Player.Wait(0.5f);
            Player.Mouse(0);
            Assert.NotEqual(Color.white, Player.Get<SpriteRenderer>("Picture(Clone)/DrawingCanvas").sprite.texture.GetPixel(512, 512));
        }

        [Fact]
        public void Job36_after_the_last_RENRIREN_tutorial_the_plant_ends_the_demo_and_the_game_quits()
        {
            Arrive("drawc", dto =>
            {
                InRoom4(dto);
                // All RENRIREN tutorials are marked done, the state in which the plant ends the
                // demo.
                dto.RenrirenTutorial1Finished = dto.RenrirenTutorial2Finished = dto.RenrirenTutorial3Finished = dto.RenrirenTutorial3_1Finished = true;
                dto.RenrirenTutorial4Finished = dto.RenrirenTutorial5Finished = dto.RenrirenTutorial6Finished = dto.RenrirenTutorial6_1Finished = true;
                dto.RenrirenTutorial7Finished = dto.RenrirenTutorial8Finished = dto.RenrirenTutorial9Finished = dto.RenrirenTutorial10Finished = true;
                PlaceAt(dto, 6.5f, 3f, 10.6f);
            });
            Player.Look("Plant");
            Assert.True(Active("PressE"));
            // E on the plant opens the demo end prompt and saves PlantPickedUp.
            Player.Key(KeyCode.E);
            Assert.Equal(T("demo_end_title"), Text("DemoEndPromptCanvas/Panel/Dialog/Title"));
            Assert.True(CurrentInstance().PlantPickedUp);

            Player.Click("DemoEndPromptCanvas/Panel/Dialog/QuitButton");
            // Quit sets Engine.Quitting.
            Assert.True(Engine.Quitting);
        }
    }
}
