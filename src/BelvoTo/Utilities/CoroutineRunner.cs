/*
 * Builds a coroutine that waits the given scaled seconds and then runs an action. A MonoBehaviour
 * must start it.
 */
using System;
using System.Collections;
using UnityEngine;

namespace BelvoTo.Utilities
{
    public static class CoroutineRunner
    {
        public static IEnumerator RunAfterSeconds(Action action, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }
    }
}
