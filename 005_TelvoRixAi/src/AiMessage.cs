/*
 * Defines a chat message as a role and its content, with factories for the three role strings.
 */
namespace TelvoRix.Ai;

public sealed record AiMessage(string Role, string Content)
{
    public static AiMessage System(string content) => new("system", content);

    public static AiMessage User(string content) => new("user", content);

    public static AiMessage Assistant(string content) => new("assistant", content);
}
