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

        public override string ToString()
        {
            return _status + ": " + _message;
        }
    }
}
