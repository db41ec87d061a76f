// Globale Spieler-Einstellungen, die von mehreren Skripten gelesen werden.
public static class GameSettings
{
    // Faktor für die Maus-Empfindlichkeit (1 = Standard). Wird von PlayerController,
    // ChairController und TutorialChairController mit ihrer eigenen Empfindlichkeit multipliziert.
    public static float LookSpeed = 1f;
}
