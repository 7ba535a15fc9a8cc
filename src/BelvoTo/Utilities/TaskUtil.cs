using System;
using System.Threading.Tasks;
using UnityEngine;

namespace BelvoTo.Utilities
{
    public static class TaskUtil
    {
        /// <summary>
        /// Completes once the condition holds, checking it each frame; throws a TimeoutException when
        /// it still does not after the seconds.
        /// </summary>
        public static async Task WaitForCondition(Func<bool> condition, float timeoutSeconds)
        {
            float end = Time.realtimeSinceStartup + timeoutSeconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup >= end)
                {
                    throw new TimeoutException("The condition did not hold within " + timeoutSeconds + " s");
                }
                await Task.Yield();
            }
        }
    }
}
