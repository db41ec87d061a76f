/*
 * A SoftEffects component that runs in edit mode, is limited to one per GameObject, and holds
 * serialized SourceFont and SoftFont references plus two string settings.
 */
namespace Mirelix
{
    [UnityEngine.ExecuteInEditMode]
    [UnityEngine.AddComponentMenu("UI/Effects/SoftEffectsFont", 14), UnityEngine.DisallowMultipleComponent]
    public class SoftEffectsFont : SoftEffects
    {
        [UnityEngine.SerializeField]
        UnityEngine.Font SourceFont;

        [UnityEngine.SerializeField]
        UnityEngine.Font SoftFont;

        string SEFontSubFolderSufix = "_SEFont_0";
        string key = "_se_rep";
    }
}
