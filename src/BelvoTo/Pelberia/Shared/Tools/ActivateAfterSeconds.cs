/*
 * Shows the objects in the deactivate list and hides those in the activate list when enabled, then
 * swaps them after the set number of seconds. Any disable or re-enable first stops the running
 * wait and forces the final state, so an interrupted run ends as if the time had passed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Pelberia.Shared.Tools {
    public class ActivateAfterSeconds : MonoBehaviour {
        [SerializeField]
        private float _seconds = 3.0f;
        [SerializeField]
        private List<GameObject> _objectsToActivate;
        [SerializeField]
        private List<GameObject> _objectsToDeactivate;

        private Coroutine _coroutine;

        private void OnEnable() {
            StopCurrentCoroutine();
            _coroutine = StartCoroutine(ShowAndHide());
        }

        private void OnDisable() {
            StopCurrentCoroutine();
        }

        private IEnumerator ShowAndHide() {
            foreach (var obj in _objectsToDeactivate) {
                obj.SetActive(true);
            }
            foreach (var obj in _objectsToActivate) {
                obj.SetActive(false);
            }

            yield return new WaitForSeconds(_seconds);

            foreach (var obj in _objectsToDeactivate) {
                obj.SetActive(false);
            }
            foreach (var obj in _objectsToActivate) {
                obj.SetActive(true);
            }
        }

        /// <summary>
        /// Forcing the final state before stopping means a component disabled mid-wait never leaves
        /// the temporary state showing.
        /// </summary>
        private void StopCurrentCoroutine() {
            foreach (var obj in _objectsToDeactivate) {
                obj.SetActive(false);
            }
            foreach (var obj in _objectsToActivate) {
                obj.SetActive(true);
            }
            if (_coroutine != null) {
                StopCoroutine(_coroutine);
                _coroutine = null;
            }
        }
    }
}
