using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The local avatar's equipment, as the JSON list of item ids the others are sent.
    /// </summary>
    public class AvatarState : StateHolder<AvatarState>
    {
        public StateField<string> LocalEquipmentString = new StateField<string>("[]");
    }
}
