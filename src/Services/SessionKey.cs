namespace ZenviVo.Services;

// The launcher's session key, which the session server shares. The stand-in session server under
// stubs/ compiles this file too, so both sides sign with the same key.
static partial class SessionService
{
    internal const int KeyVersion = 1;
    internal static readonly byte[] SessionKey = Convert.FromBase64String("bdeL+MhLAhfkqS7q/cptRPW4fOV4NW5pfgkPaPwD3o4=");
}
