namespace Mamluk.Launcher
{
    /// <summary>How a sign-in ended.</summary>
    public enum SignInOutcome { SignedIn, Refused, Unreachable }
}
