namespace Pelberia.PelberiaAppState.Multiplayer
{
    /// <summary>
    /// What the user carries from one room to the next in a group jump.
    /// </summary>
    public class SessionJumpBag
    {
        public bool IsVoiceEnabled { get; set; }
        public bool DidProcess { get; set; }
    }
}
