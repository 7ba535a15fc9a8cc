namespace Pelberia.Common.Multiplayer.Avatars
{
    /// <summary>
    /// When an item worn in self view began to fade out.
    /// </summary>
    public class FadeState
    {
        public string Id;
        public float FadeStart;
    }
}
