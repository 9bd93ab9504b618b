namespace Lorrolor.Desktop.Core;

using System.Net;
using System.Net.Sockets;
using System.Globalization;

public sealed record EngineOrigin
{
    public const string DefaultLocalOrigin = "http://localhost:9700";

    public string Value { get; }
    public Uri Uri { get; }
    public bool IsLoopback { get; }

    private EngineOrigin(string value, bool loopback)
    {
        Value = value;
        Uri = new Uri(value, UriKind.Absolute);
        IsLoopback = loopback;
    }

    public static EngineOrigin Parse(string input, EngineConnectionKind kind)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // Refusing these characters first rules out userinfo, query, fragment, backslash and
        // percent-encoded forms before any parsing.
        if (input.Length is 0 or > 2048 ||
            input.Any(char.IsWhiteSpace) ||
            input.Any(char.IsControl) ||
            input.IndexOfAny(['\\', '?', '#', '@', '%']) >= 0)
        {
            throw InvalidOrigin();
        }

        var separator = input.IndexOf("://", StringComparison.Ordinal);
        if (separator < 0)
        {
            throw InvalidOrigin();
        }

        var scheme = input[..separator].ToLowerInvariant();
        if (scheme is not ("http" or "https"))
        {
            throw InvalidOrigin();
        }

        var afterScheme = input[(separator + 3)..];
        if (afterScheme.EndsWith('/'))
        {
            afterScheme = afterScheme[..^1];
        }

        if (afterScheme.Length == 0 || afterScheme.Contains('/'))
        {
            throw InvalidOrigin();
        }

        string? portText = null;
        string host;
        bool loopback;
        if (afterScheme.StartsWith('['))
        {
            var close = afterScheme.IndexOf(']');
            if (close < 0)
            {
                throw InvalidOrigin();
            }

            var literal = afterScheme[1..close];
            if (!IPAddress.TryParse(literal, out var ipv6) || ipv6.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw InvalidOrigin();
            }

            var suffix = afterScheme[(close + 1)..];
            if (suffix.Length > 0)
            {
                if (!suffix.StartsWith(':'))
                {
                    throw InvalidOrigin();
                }

                portText = suffix[1..];
            }

            // ToString yields the compressed form, so [0:0:0:0:0:0:0:1] and [::1] give the same
            // Value.
            var normalizedLiteral = ipv6.ToString().ToLowerInvariant();
            if (ipv6.Equals(IPAddress.IPv6Any))
            {
                throw InvalidOrigin();
            }

            // Dotted IPv4 notation inside the brackets and IPv4-mapped addresses are refused,
            // whether in the input or in the normalized text.
            if (literal.Contains('.') || ipv6.IsIPv4MappedToIPv6 || normalizedLiteral.Contains('.'))
            {
                throw InvalidOrigin();
            }

            host = $"[{normalizedLiteral}]";
            loopback = ipv6.Equals(IPAddress.IPv6Loopback);
        }
        else
        {
            // Without brackets the first colon splits host from port. A bare IPv6 address such as
            // ::1 or fe80::1 therefore ends up with an empty host or a non-digit port and is
            // refused.
            var colon = afterScheme.IndexOf(':');
            var hostText = colon < 0 ? afterScheme : afterScheme[..colon];
            portText = colon < 0 ? null : afterScheme[(colon + 1)..];
            if (hostText.Length == 0 || hostText.Contains('[') || hostText.Contains(']'))
            {
                throw InvalidOrigin();
            }

            try
            {
                // The GetAscii, GetUnicode, GetAscii round trip must reproduce the same lowercase
                // ASCII, so only hosts already in a stable encoded form pass.
                var idn = new IdnMapping { UseStd3AsciiRules = true };
                host = idn.GetAscii(hostText).ToLowerInvariant();
                if (idn.GetAscii(idn.GetUnicode(host)).ToLowerInvariant() != host)
                {
                    throw InvalidOrigin();
                }
            }
            catch (ArgumentException)
            {
                throw InvalidOrigin();
            }

            // 253 and 63 are the DNS name and label length limits. Each label must be letters,
            // digits or inner hyphens.
            if (host.Length > 253 || host.Split('.').Any(label =>
                    label.Length is 0 or > 63 ||
                    label[0] == '-' ||
                    label[^1] == '-' ||
                    label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
            {
                throw InvalidOrigin();
            }

            if (IPAddress.TryParse(host, out var ip))
            {
                if (ip.Equals(IPAddress.Any))
                {
                    throw InvalidOrigin();
                }

                if (ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != host)
                {
                    throw InvalidOrigin();
                }

                loopback = ip.GetAddressBytes()[0] == 127;
            }
            else
            {
                // A name whose last label is all digits or starts with 0x is refused, which also
                // blocks forms like 1.2.3.4.5.
                var last = host.Split('.')[^1];
                if (last.All(char.IsAsciiDigit) || last.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    throw InvalidOrigin();
                }

                // Only the exact name localhost counts as loopback among host names.
                loopback = host == "localhost";
            }
        }

        var port = scheme == "https" ? 443 : 80;
        // The port must be plain digits between 1 and 65535. An empty port after a colon fails,
        // and NumberStyles.None rejects signs.
        if (portText is not null &&
            (portText.Length == 0 ||
             !portText.All(char.IsAsciiDigit) ||
             !int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
             port is < 1 or > 65535))
        {
            throw InvalidOrigin();
        }

        if (kind == EngineConnectionKind.Local && !loopback)
        {
            throw InvalidOrigin();
        }

        var defaultPort = scheme == "https" ? 443 : 80;
        return new EngineOrigin(scheme + "://" + host + (port == defaultPort ? "" : $":{port}"), loopback);
    }

    public bool AllowsBridge(string sourceUrl, bool isMainFrame)
    {
        // Only main-frame sources up to 32768 characters are considered, and URLs carrying user
        // info are refused.
        if (!isMainFrame ||
            sourceUrl is not { Length: <= 32768 } ||
            sourceUrl.Any(char.IsControl) ||
            sourceUrl.Contains('\\') ||
            !Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length != 0)
        {
            return false;
        }

        var separator = sourceUrl.IndexOf("://", StringComparison.Ordinal);
        if (separator < 0)
        {
            return false;
        }

        var pathStart = sourceUrl.IndexOfAny(['/', '?', '#'], separator + 3);
        var candidate = pathStart < 0 ? sourceUrl : sourceUrl[..pathStart];
        try
        {
            return Parse(candidate, EngineConnectionKind.Remote).Value == Value;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public override string ToString() => Value;

    /// <summary>
    /// The parameter name is fixed to input, the name of Parse's parameter.
    /// </summary>
    static ArgumentException InvalidOrigin() => new("Invalid Engine origin.", "input");
}
