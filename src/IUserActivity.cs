namespace ValnoTia;

/// <summary>The user's input as the idle trigger and mouse dismissal see it; ticks are <see cref="Environment.TickCount64"/>.</summary>
internal interface IUserActivity : IDisposable
{
    long LastActivityTick { get; }
    long MouseTravel { get; }
    MouseMotion Motion { get; }
    void Start();
    void ResetIdle();
}
