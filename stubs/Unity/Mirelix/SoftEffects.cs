// Stand-in for Soft Effects (Mirelix): SoftEffects, the base of its text-effect components; nothing is rendered here.
using UnityEngine;

namespace Mirelix
{
    public abstract class SoftEffects : MonoBehaviour
    {
    }
}
