using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.DataManagement.Memory
{
    public static class MemoryManager
    {
        /// <summary>
        /// True while that many more bytes stay within the content space manager's memory budget.
        /// </summary>
        public static bool CanUseSafely(long bytes)
        {
            return MemoryUtil.ConvertMegabytesToBytes(MemoryUtil.UsedMegabytes) + bytes
                <= MemoryUtil.ConvertMegabytesToBytes(MonoSingleton<ContentSpaceManager>.Instance.MemoryBudgetMegabytes);
        }
    }
}
