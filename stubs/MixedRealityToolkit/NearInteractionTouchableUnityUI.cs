// Stand-in for MRTK's NearInteractionTouchableUnityUI: the component that makes a Unity UI canvas
// touchable by hands; only its enabled flag is used, so it does nothing here.
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit.Input {
    public class NearInteractionTouchableUnityUI : MonoBehaviour { }
}
