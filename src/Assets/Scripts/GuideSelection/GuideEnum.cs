/// <summary>
/// Die wählbaren Guide-Tiere. Die Reihenfolge ist der Index in den Modell-Arrays
/// (AnimalSelector, GuideManager, StaticNPCManager); None = noch kein Guide gewählt.
/// </summary>
public enum GuideEnum
{
    Tiger = 0,
    Penguin = 1,
    Cat = 2,
    Horse = 3,
    Dog = 4,
    Deer = 5,
    None = 6
}
