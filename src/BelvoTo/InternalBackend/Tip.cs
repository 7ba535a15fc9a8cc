using System.Collections.Generic;

namespace BelvoTo.InternalBackend
{
    public class Tip
    {
        /// <summary>
        /// The backend path of the tip's image.
        /// </summary>
        public string image;
        public string category;
        public string title;
        public string shortDescription;
        /// <summary>
        /// The platforms the tip is for; null for all.
        /// </summary>
        public List<string> platforms;
    }
}
