/// <summary>Wie der Guide ein Tutorial begleitet: laufend entlang der Wegpunkte oder als stehender NPC.</summary>
public enum GuideType
{
    MovingGuide,
    StaticNPC
}
