namespace Jalmetra.Egs.Sdk.Connect
{
    /// <summary>
    /// The native handle a Connect login gives for a user that does not exist yet.
    /// </summary>
    public unsafe class ContinuanceToken
    {
        public void* Token { get; }

        public ContinuanceToken(void* token)
        {
            Token = token;
        }
    }
}
