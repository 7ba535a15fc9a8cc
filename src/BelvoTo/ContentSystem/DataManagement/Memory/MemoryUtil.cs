/*
 * Reports the process working set and the managed heap in whole megabytes. Integer division
 * truncates, so 1,572,864 bytes reports as 1. AsDictionary packs both figures under fixed keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BelvoTo.ContentSystem.DataManagement.Memory
{
    /// <summary>
    /// The memory the program uses, for load reports and the spawn budget.
    /// </summary>
    public static class MemoryUtil
    {
        /// <summary>
        /// 1024 × 1024 = 1,048,576 bytes.
        /// </summary>
        private const long Megabyte = 1024 * 1024;

        public static long UsedMegabytes => Process.GetCurrentProcess().WorkingSet64 / Megabyte;

        /// <summary>
        /// For example, 2 becomes 2,097,152 bytes.
        /// </summary>
        public static long ConvertMegabytesToBytes(long megabytes) => megabytes * Megabyte;

        public static Dictionary<string, object> AsDictionary()
        {
            return new Dictionary<string, object>
            {
                { "UsedMemoryMB", UsedMegabytes },
                { "ManagedMemoryMB", GC.GetTotalMemory(false) / Megabyte }
            };
        }
    }
}
