// STAND-IN, not a model. No AI model or hosted AI service can be reached from this workplace, so
// this small local server plays one for the AI library's providers and tests. It answers the
// OpenAI-compatible chat-completions shape (`/chat/completions`, also `/v1/chat/completions`), the
// Anthropic messages shape (`/messages`, also `/v1/messages`) and `/cli`, where the `claude` and
// `codex` scripts in ../cli post the prompt they read on stdin. Each reply is computed from the
// request: the JSON fields that the prompt's contract names, filled from what the prompt holds (the
// rule id, the location, the counts), and token counts from the text (four characters a token).
// Any path under `/prose/` answers in plain prose instead, like a model that ignores the contract.
// Run standalone: `dotnet run --project stubs/AiStandIn -- [port]` (11434 by default).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        using StandInServer server = StandInServer.Start(args.Length > 0 ? int.Parse(args[0]) : 11434);
        Console.WriteLine($"AI stand-in listening on {server.Url} (Ctrl+C stops it)");
        await Task.Delay(Timeout.Infinite);
    }
}

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    private StandInServer(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>Requests received so far, whatever their shape.</summary>
    public int Requests => _requests;

    /// <summary>The prompt text of the last request, exactly as it arrived.</summary>
    public string LastPrompt { get; private set; } = string.Empty;

    /// <summary>Starts on <paramref name="port"/>, or on a free port when it is 0.</summary>
    public static StandInServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new StandInServer(port);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            try
            {
                Handle(context);
            }
            catch (Exception exception)
            {
                Write(context, 500, Error(exception.Message));
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        Interlocked.Increment(ref _requests);
        string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        bool prose = path.StartsWith("/prose/", StringComparison.Ordinal);
        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        if (path.EndsWith("/cli", StringComparison.Ordinal))
        {
            LastPrompt = body;
            Write(context, 200, Reply(body, prose), "text/plain");
            return;
        }

        bool anthropic = path.EndsWith("/messages", StringComparison.Ordinal);
        if (!anthropic && !path.EndsWith("/chat/completions", StringComparison.Ordinal))
        {
            Write(context, 404, Error($"no such endpoint: {path}"));
            return;
        }

        var headers = context.Request.Headers;
        string? key = anthropic ? headers["x-api-key"] : headers["api-key"] ?? headers["Authorization"]?.Replace("Bearer ", "");
        if (string.IsNullOrWhiteSpace(key) || (anthropic && headers["anthropic-version"] is null))
        {
            Write(context, 401, Error("missing API key"));
            return;
        }

        JsonNode request = JsonNode.Parse(body)!;
        string model = request["model"]?.GetValue<string>() ?? "stand-in";
        var parts = new List<string?> { request["system"]?.GetValue<string>() };
        parts.AddRange(request["messages"]!.AsArray().Select(message => message?["content"]?.GetValue<string>()));
        string prompt = LastPrompt = string.Join("\n\n", parts.Where(part => !string.IsNullOrEmpty(part)));
        string reply = Reply(prompt, prose);
        JsonObject answer = anthropic
            ? new JsonObject
            {
                ["id"] = "msg_stand_in", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply }),
                ["stop_reason"] = "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = Tokens(prompt), ["output_tokens"] = Tokens(reply) }
            }
            : new JsonObject
            {
                ["id"] = "chatcmpl-stand-in", ["object"] = "chat.completion", ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["finish_reason"] = "stop",
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply }
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = Tokens(prompt), ["completion_tokens"] = Tokens(reply),
                    ["total_tokens"] = Tokens(prompt) + Tokens(reply)
                }
            };
        Write(context, 200, answer.ToJsonString());
    }

    /// <summary>The model's answer: the JSON the prompt's contract asks for, built from the prompt.</summary>
    public static string Reply(string prompt, bool prose = false)
    {
        string rule = Line(prompt, "- rule: ") ?? "the rule";
        string location = Line(prompt, "- location: ") ?? "an unknown location";
        if (prose)
        {
            return $"Having looked at {rule} at {location}, I think it is probably fine.";
        }

        JsonObject reply;
        if (prompt.Contains("\"verdict\":", StringComparison.Ordinal))
        {
            bool testOnly = location.Contains("test", StringComparison.OrdinalIgnoreCase);
            bool codeShown = prompt.Contains("Surrounding code [UNTRUSTED]:", StringComparison.Ordinal);
            reply = new JsonObject
            {
                ["verdict"] = testOnly ? "false-positive" : codeShown ? "true-positive" : "needs-review",
                ["confidence"] = codeShown ? 0.8 : 0.4,
                ["reasoning"] = $"Stand-in triage of {rule} at {location}: " + (testOnly ? "the code is test-only."
                    : codeShown ? "the flagged code is shown and nothing mitigates it." : "no code was shown to judge the flow."),
                ["suggested_severity"] = Line(prompt, "- severity: ") is { } severity
                    ? (severity == "Info" ? "informational" : severity.ToLowerInvariant()) : "medium",
                ["suggested_action"] = testOnly ? "suppress" : codeShown ? "fix" : "review"
            };
        }
        else if (prompt.Contains("\"unified_diff\":", StringComparison.Ordinal))
        {
            // Marks the flagged line of the file shown, so the diff applies to that file.
            int colon = location.LastIndexOf(':');
            string file = colon > 0 ? location[..colon] : location;
            int line = colon > 0 && int.TryParse(location[(colon + 1)..], out int number) ? number : 1;
            string content = prompt.Split("Current file content [UNTRUSTED]:\n", 2).Last();
            string original = content.Split('\n').ElementAtOrDefault(line - 1) ?? string.Empty;
            reply = new JsonObject
            {
                ["summary"] = $"Mark the line {rule} flagged in {file} for a fix.",
                ["unified_diff"] = $"--- a/{file}\n+++ b/{file}\n@@ -{line},1 +{line},1 @@\n-{original}\n+{original} // FIXME {rule}\n",
                ["explanation"] = $"The stand-in cannot fix {rule}; it marks line {line} for the owner.",
                ["applies_cleanly"] = true
            };
        }
        else if (prompt.Contains("\"explanation\":", StringComparison.Ordinal))
        {
            reply = new JsonObject
            {
                ["explanation"] = $"{rule} flagged {location}: {Line(prompt, "- message (the sentence the rule wrote): ")}",
                ["impact"] = $"If {location} is reachable from untrusted input, an attacker can exploit what {rule} describes.",
                ["next_steps"] = $"Fix the code at {location}, or suppress {rule} there with a reason."
            };
        }
        else if (prompt.Contains("\"summary\":", StringComparison.Ordinal))
        {
            string counts = string.Join(", ", Regex.Matches(prompt, @"^- (Info|Low|Medium|High|Critical): (\d+)$", RegexOptions.Multiline)
                .Select(match => $"{match.Groups[2].Value} {match.Groups[1].Value.ToLowerInvariant()}"));
            reply = new JsonObject
            {
                ["summary"] = $"Scanned {Line(prompt, "scanned roots: ")}: {Line(prompt, "findings: ")} findings"
                    + (counts.Length > 0 ? $" ({counts})" : string.Empty) + $". The policy {Line(prompt, "policy: ")}."
            };
        }
        else
        {
            return "The stand-in found no JSON contract in the prompt.";
        }

        return reply.ToJsonString();
    }

    private static string? Line(string text, string prefix) => text.Split('\n')
        .Select(line => line.Trim())
        .FirstOrDefault(line => line.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];

    private static int Tokens(string text) => Math.Max(1, (text.Length + 3) / 4);

    private static string Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();

    private static void Write(HttpListenerContext context, int status, string text, string contentType = "application/json")
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
