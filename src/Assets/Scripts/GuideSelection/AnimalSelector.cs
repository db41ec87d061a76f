using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Shows one animal prefab at a time at spawnPoint and stores the chosen one as the session's guide
/// type.
/// </summary>
public class AnimalSelector : MonoBehaviour
{
    [Header("Spawn Einstellungen")]
    public Transform spawnPoint; // Ein leeres GameObject an der Stelle im Raum, wo das Tier stehen soll
    /// <summary>
    /// The order of this array must match the index mapping in GetGuideFromIndex, because the
    /// selection is stored by index and not by prefab.
    /// </summary>
    public GameObject[] animalPrefabs; 

    private int currentIndex = 0;
    private GameObject currentSpawnedAnimal;

    void Start()
    {
        
        // Erstes Tier direkt beim Start anzeigen
        if (animalPrefabs.Length > 0 && spawnPoint != null)
        {
            SpawnAnimal(currentIndex);
        }
        else
        {
            Debug.LogError("Bitte weise Prefabs und den Spawnpoint im Inspector zu!");
        }
    }

    public void NextAnimal()
    {
        // Wraps around, so with 6 prefabs the index after 5 is 0.
        currentIndex++;
        if (currentIndex >= animalPrefabs.Length)
        {
            currentIndex = 0; // Reset auf das erste Tier falls es das letzte Tier ist
        }
        SpawnAnimal(currentIndex);
    }

    public void PreviousAnimal()
    {
        // Wraps around, so with 6 prefabs the index before 0 is 5.
        currentIndex--;
        if (currentIndex < 0)
        {
            currentIndex = animalPrefabs.Length - 1; // Reset auf das letzte Tier falls es das erste Tier ist
        }
        SpawnAnimal(currentIndex);
    }

    private void SpawnAnimal(int index)
    {
        // Altes Tier zerstören falls vorhanden
        if (currentSpawnedAnimal != null)
        {
            // Destroy takes effect at the end of the frame, so the old and new animal exist
            // together briefly.
            Destroy(currentSpawnedAnimal);
        }

        // Neues Tier instanziieren
        currentSpawnedAnimal = Instantiate(
            animalPrefabs[index], 
            spawnPoint.position, 
            spawnPoint.rotation
        );
    }
    public async void FinishSelection()
    {
        // 1. Setze das im Datenmodell hinterlegte Tier aus dem Index
        ToolSessionData.Instance.Guide.Type = GetGuideFromIndex();
        
        // 2. Aktualisiere den Datenbankeintrag
        await ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance);
        //3. Szene inklusive Tutorial laden
        SceneManager.LoadScene("Tool");
    }
    /// <summary>
    /// Index 0 to 5 map to fixed animals. Any other index gives GuideEnum.None.
    /// </summary>
    public GuideEnum GetGuideFromIndex()
    {
        switch (currentIndex)
        {
            case 0:
                return GuideEnum.Tiger;
            case 1:
                return GuideEnum.Penguin;
            case 2:
                return GuideEnum.Cat;
            case 3:
                return GuideEnum.Horse;
            case 4:
                return GuideEnum.Dog;
            case 5:
                return GuideEnum.Deer;
            default:
                return GuideEnum.None;
        }
    }
    
}
