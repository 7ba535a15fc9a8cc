using BelvoTo.InternalBackend;
using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The tips fetched from the backend, and the tip shown now with its image.
    /// </summary>
    public class TipState : StateHolder<TipState>
    {
        public StateField<Tips> Tips = new StateField<Tips>();
        public StateField<Tip> Tip = new StateField<Tip>();
        public StateField<byte[]> Image = new StateField<byte[]>();
    }
}
