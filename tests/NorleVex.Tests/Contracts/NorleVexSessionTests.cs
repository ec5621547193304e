using NorleVex.Contracts;
using Xunit;

namespace NorleVex.Tests.Contracts;

public class NorleVexSessionTests
{
    private static NorleVexSession Parse(string uri)
    {
        // The parse error becomes the assertion message, so a failing case shows why it was
        // refused.
        Assert.True(NorleVexSession.TryParse(uri, out NorleVexSession? session, out string? error), error);
        return session!;
    }

    private static string ParseError(string uri)
    {
        Assert.False(NorleVexSession.TryParse(uri, out NorleVexSession? session, out string? error));
        Assert.Null(session);
        return error!;
    }

    [Fact]
    public void ToUriString_then_TryParse_gives_the_same_session()
    {
        // The token contains a space, '&' and '=' so the round trip has to escape them; the window
        // handle needs a long.
        var original = new NorleVexSession(new Uri("http://127.0.0.1:60000/"), "se cr&t=1", "abc", 4242, 9876543210L);

        NorleVexSession parsed = Parse(original.ToUriString());

        Assert.Equal(original, parsed);
    }

    [Theory]
    [InlineData("", "empty")]
    [InlineData("   ", "empty")]
    [InlineData("http://renga?endpoint=http%3A%2F%2F127.0.0.1%3A1&token=t", "scheme")]
    [InlineData("norlevex://other?endpoint=http%3A%2F%2F127.0.0.1%3A1&token=t", "scheme")]
    [InlineData("norlevex://renga?token=t", "endpoint")]
    [InlineData("norlevex://renga?endpoint=not-a-uri&token=t", "endpoint")]
    [InlineData("norlevex://renga?endpoint=http%3A%2F%2F10.0.0.5%3A1&token=t", "loopback")]
    [InlineData("norlevex://renga?endpoint=http%3A%2F%2F127.0.0.1%3A1", "token")]
    [InlineData("norlevex://renga?endpoint=http%3A%2F%2F127.0.0.1%3A1&token=%20", "token")]
    public void TryParse_refuses_with_a_reason(string uri, string reason)
    {
        // A case-insensitive substring check, so only the keyword of the reason is fixed.
        Assert.Contains(reason, ParseError(uri), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void TryParse_fills_optional_values_and_reads_keys_loosely()
    {
        // Upper-case scheme and host are accepted. A blank sessionId becomes "unknown", a
        // non-numeric parentPid becomes 0, and a rengaHwnd too large for a long becomes 0.
        NorleVexSession defaults = Parse(
            "NORLEVEX://Renga?endpoint=http%3A%2F%2Flocalhost%3A5%2F&token=a&sessionId=%20&parentPid=x&rengaHwnd=99999999999999999999");
        Assert.Equal("unknown", defaults.SessionId);
        Assert.Equal(0, defaults.ParentProcessId);
        Assert.Equal(0L, defaults.RengaWindowHandle);

        // Keys match regardless of case; of the two tokens the last wins, and its value keeps
        // everything after the first '=', giving "b=c".
        NorleVexSession loose = Parse(
            "norlevex://renga?ENDPOINT=http%3A%2F%2F127.0.0.1%3A5&Token=first&token=b=c&SESSIONID=s1&parentpid=12");
        Assert.Equal("b=c", loose.Token);
        Assert.Equal("s1", loose.SessionId);
        Assert.Equal(12, loose.ParentProcessId);
    }

    [Fact]
    public void TryParseArguments_prefers_a_leading_launch_uri()
    {
        // The URI comes first, so the switches after it, with a different endpoint and token, must
        // be ignored.
        string uri = new NorleVexSession(new Uri("http://127.0.0.1:7000/"), "uri-token", "u", 0, 0).ToUriString();

        Assert.True(NorleVexSession.TryParseArguments(
            new[] { uri, "--renga-endpoint", "http://127.0.0.1:1/", "--token", "switch-token" },
            out NorleVexSession? session, out _));

        Assert.Equal("uri-token", session!.Token);
        Assert.Equal(7000, session.ScreenshotEndpoint.Port);
    }

    [Fact]
    public void TryParseArguments_reads_switches()
    {
        // The unknown "--verbose" is skipped and switch names match regardless of case. "--Token"
        // takes the next argument even though it looks like a switch, so the token is
        // "--session-id", "ignored" is a stray value, and the session id stays "unknown".
        Assert.True(NorleVexSession.TryParseArguments(
            new[] { "--verbose", "--RENGA-ENDPOINT", "http://127.0.0.1:61000/", "--Token", "--session-id", "ignored",
                    "--parent-pid", "77", "--renga-hwnd", "5" },
            out NorleVexSession? session, out string? error), error);

        Assert.Equal(61000, session!.ScreenshotEndpoint.Port);
        Assert.Equal("--session-id", session.Token);
        Assert.Equal("unknown", session.SessionId);
        Assert.Equal(77, session.ParentProcessId);
        Assert.Equal(5L, session.RengaWindowHandle);
    }

    [Theory]
    [InlineData(new[] { "--token", "t" }, "--renga-endpoint")]
    [InlineData(new[] { "--renga-endpoint", "relative/path", "--token", "t" }, "--renga-endpoint")]
    [InlineData(new[] { "--renga-endpoint", "http://192.168.1.4:1/", "--token", "t" }, "loopback")]
    [InlineData(new[] { "--renga-endpoint", "http://127.0.0.1:1/" }, "--token")]
    [InlineData(new[] { "--renga-endpoint", "http://127.0.0.1:1/", "--token" }, "--token")]
    public void TryParseArguments_refuses_with_a_reason(string[] args, string reason)
    {
        // The cases are a missing endpoint, a relative endpoint, a non-loopback endpoint, a
        // missing token, and "--token" with no value.
        Assert.False(NorleVexSession.TryParseArguments(args, out NorleVexSession? session, out string? error));
        Assert.Null(session);
        Assert.Contains(reason, error);
    }
}
