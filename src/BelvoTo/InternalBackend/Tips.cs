using System.Collections.Generic;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// The tips and tricks list the backend serves.
    /// </summary>
    public class Tips
    {
        public List<Tip> tips;
    }
}
