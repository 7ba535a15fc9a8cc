using UnityEngine;

namespace Common.CVI
{
    /// <summary>
    /// A button drawn in one of the program's colour themes.
    /// </summary>
    public class StylableButton : MonoBehaviour
    {
        public enum ColorTheme
        {
            Primary,
            Secondary,
            Blue,
            BrightGreen,
            PelberiaGray
        }
    }
}
