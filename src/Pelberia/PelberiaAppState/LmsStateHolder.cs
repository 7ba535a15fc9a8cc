using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The user's standing in the learning management system.
    /// </summary>
    public class LmsStateHolder : StateHolder<LmsStateHolder>
    {
        public StateField<LmsTrainingStatus> TrainingStatus = new StateField<LmsTrainingStatus>(LmsTrainingStatus.NotInLms);
    }
}
