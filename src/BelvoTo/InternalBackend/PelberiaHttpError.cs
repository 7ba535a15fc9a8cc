namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// A failed request to the backend.
    /// </summary>
    public class PelberiaHttpError
    {
        readonly PelberiaErrorStatus _status;
        readonly string _message;

        public PelberiaHttpError(PelberiaErrorStatus status, string message)
        {
            _status = status;
            _message = message;
        }

        /// <param name="local">The failure happened on this device, not at the backend.</param>
        public PelberiaHttpError(PelberiaErrorStatus status, string message, bool local) : this(status, message)
        {
            IsLocal = local;
        }

        public bool IsLocal { get; }

        public override string ToString()
        {
            return _status + ": " + _message;
        }
    }
}
