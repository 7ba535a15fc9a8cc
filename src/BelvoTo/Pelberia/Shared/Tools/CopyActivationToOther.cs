using UnityEngine;
using System.Collections.Generic;

namespace BelvoTo.Pelberia.Shared.Tools {
    /// <summary>
    /// This script is used to activate and deactivate another game object
    /// based on the game object it is attached to is active.
    /// </summary>
    public class CopyActivationToOther : MonoBehaviour {
        /// <summary>
        /// Shared across all instances: counts how many enabled copies point at each target, so the
        /// target stays active until the last one is disabled.
        /// </summary>
        private static Dictionary<GameObject, int> _activators = new Dictionary<GameObject, int>();

        [SerializeField]
        private GameObject _other;


        private void OnEnable() {
            if (_other != null) {
                if (!_activators.TryGetValue(_other, out int value)) {
                    _activators[_other] = 1;
                }
                else {
                    _activators[_other]++;
                }
                _other.SetActive(true);
            }
        }

        private void OnDisable() {
            if (_other != null) {
                if (_activators.TryGetValue(_other, out int value)) {
                    _activators[_other]--;
                    // value holds the count before the decrement, so the target is hidden only
                    // when this was the last activator.
                    if (value > 1) {
                        return;
                    }
                    _activators.Remove(_other);
                }
                // A target that was never counted is still hidden.
                _other.SetActive(false);
            }
        }
    }
}
