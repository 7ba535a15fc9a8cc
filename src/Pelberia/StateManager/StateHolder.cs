namespace Pelberia.StateManager
{
    /// <summary>
    /// A state object of the program. Publish makes it the singleton of its type, which the state
    /// manager hands to those waiting for it.
    /// </summary>
    public abstract class StateHolder<T> where T : StateHolder<T>
    {
        public void Publish()
        {
            PelberiaStateManager.Publish((T)this);
        }

        public void UnPublish()
        {
            PelberiaStateManager.UnPublish((T)this);
        }
    }
}
