using UnityEngine;

namespace BelvoTo.ContentSystem.Drawing
{
    /// <summary>
    /// Turns a stroke's colour into the colour it is shown in: tinted toward Tint by Amount.
    /// </summary>
    public class DisplayColorModifier : MonoBehaviour
    {
        public Color Tint = Color.white;
        public float Amount;

        public Color Modify(Color color)
        {
            return new Color(color.r + (Tint.r - color.r) * Amount, color.g + (Tint.g - color.g) * Amount,
                color.b + (Tint.b - color.b) * Amount, color.a);
        }
    }
}
