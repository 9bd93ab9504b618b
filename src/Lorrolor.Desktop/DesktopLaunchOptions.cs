using System.Text.RegularExpressions;

namespace Lorrolor.Desktop;

/// <summary>The command line of one desktop launch: <c>[--background] [--profile NAME]</c>.</summary>
internal sealed record DesktopLaunchOptions
{
    public const string DefaultProfile = "default";
    private static readonly Regex ProfileName = new("\\A[a-z0-9](?:[a-z0-9-]{0,30}[a-z0-9])?\\z", RegexOptions.CultureInvariant);

    public string Profile { get; }
    public bool Background { get; }
    // A prefix keeps profile folders apart from the install's own folders (current, packages, logs).
    public string DirectoryName => "profile-" + Profile;

    public DesktopLaunchOptions(string profile, bool background)
    {
        // Windows folders ignore case: one spelling per profile folder.
        var name = profile.ToLowerInvariant();
        if (!ProfileName.IsMatch(name))
            throw new ArgumentException("A profile name is 1 to 32 letters, digits or inner hyphens.", nameof(profile));
        Profile = name;
        Background = background;
    }

    public static DesktopLaunchOptions Parse(IReadOnlyList<string> args)
    {
        string? profile = null;
        var background = false;
        for (var index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                case "--background" when !background:
                    background = true;
                    break;
                case "--profile" when profile is null && index + 1 < args.Count:
                    profile = args[++index];
                    break;
                default:
                    throw new ArgumentException($"Unknown, repeated or incomplete launch argument: {args[index]}");
            }
        }
        return new DesktopLaunchOptions(profile ?? DefaultProfile, background);
    }
}
