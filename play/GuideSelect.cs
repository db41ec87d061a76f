using UnityEngine;
using static Play.Ui;

namespace Play
{
    /// <summary>
    /// Die Szene "GuideSelect": der AnimalSelector zeigt am SpawnPoint eins der sechs Tiermodelle (Reihenfolge wie GuideEnum);
    /// Zurück, Weiter und Auswählen. Pfade für die Konsole: PreviousButton, NextButton, FinishButton.
    /// </summary>
    public static class GuideSelect
    {
        public static void Build()
        {
            Camera(new Vector3(0f, 1.5f, -4f));
            EventSystem();

            var spawnPoint = new GameObject("SpawnPoint").transform;
            spawnPoint.position = Vector3.zero;
            spawnPoint.rotation = Quaternion.Euler(0f, 180f, 0f);

            // Die Prefabs: unter einem inaktiven Halter, damit die Vorlagen selbst nicht in der Szene stehen,
            // ihre Klone (aktiv wie ein Prefab-Asset) aber schon.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var animals = new GameObject[6];
            for (int i = 0; i < animals.Length; i++)
            {
                animals[i] = new GameObject(((GuideEnum)i).ToString());
                animals[i].transform.SetParent(prefabs.transform, false);
            }

            var selector = new GameObject("AnimalSelector").AddComponent<AnimalSelector>();
            selector.spawnPoint = spawnPoint;
            selector.animalPrefabs = animals;

            Transform canvas = Canvas().transform;
            Text(canvas, "Title", new Vector2(0f, 440f), new Vector2(1200f, 80f), "guide_select_title", 48f);
            Button(canvas, "PreviousButton", new Vector2(-450f, -420f), new Vector2(320f, 64f), "guide_previous", selector.PreviousAnimal);
            Button(canvas, "FinishButton", new Vector2(0f, -420f), new Vector2(320f, 64f), "guide_finish", selector.FinishSelection);
            Button(canvas, "NextButton", new Vector2(450f, -420f), new Vector2(320f, 64f), "guide_next", selector.NextAnimal);
        }
    }
}
