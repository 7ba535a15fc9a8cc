using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The content system of the signed-in user, with the app settings the backend gave.
    /// </summary>
    public class ContentSystemManager
    {
        public AppSettings AppSettings { get; set; }

        /// <summary>
        /// Frees what closed content left behind.
        /// </summary>
        public static void DoGarbageCollect()
        {
            GC.Collect();
        }
    }
}
