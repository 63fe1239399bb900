// Stand-in for the game's player classes (a plain stand-in, not the game): the local agent and its item holder's state.
namespace Player;

public enum FPItemStateName
{
    Idle,
    Aim
}

public sealed class FPItemHolder
{
    public FPItemStateName m_currentState;
}

public sealed class PlayerAgent
{
    public FPItemHolder FPItemHolder { get; } = new();
}

public static class PlayerManager
{
    private static PlayerAgent? _localAgent;

    public static bool HasLocalPlayerAgent() => _localAgent != null;

    public static PlayerAgent? GetLocalPlayerAgent() => _localAgent;

    /// <summary>Not the game's: how a host or test sets the local player agent.</summary>
    public static void SetLocalPlayerAgent(PlayerAgent? agent) => _localAgent = agent;
}
