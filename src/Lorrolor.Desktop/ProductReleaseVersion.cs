/*
 * Converts product versions into installer package versions and back, and checks the round trip.
 * PackageVersion returns releases up to 0.8.4 unchanged and encodes later ones as major+1, minor,
 * patch*100+repair. ProductVersion decodes that form and rejects any package string that
 * PackageVersion would not produce.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lorrolor.Desktop;

/// <summary>Maps between product semver and the bounded four-part Windows package version.</summary>
internal static partial class ProductReleaseVersion
{
    internal static string PackageVersion(string product)
    {
        var match = Product().Match(product);
        if (!match.Success) throw new FormatException("Invalid Lorrolor product version.");
        var parts = Enumerable.Range(1, 4)
            .Select(i => match.Groups[i].Success ? int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture) : 0)
            .ToArray();
        if (parts.Any(value => value > 99)) throw new FormatException("Installer version component exceeds 99.");
        if (parts[3] > 0 && new Version(parts[0], parts[1], parts[2]) < new Version(0, 8, 4))
            throw new FormatException("Repair installer versions require feature version 0.8.4 or later.");
        else if (match.Groups[5].Success)
        {
            var build = match.Groups[5].Value.Split('.');
            // The suffix splits into -build, an eight-digit yyyyMMdd field that must be a real
            // calendar date, and a positive number.
            if (!DateTime.TryParseExact(build[1], "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _) || !int.TryParse(build[2], out _))
                throw new FormatException("Invalid internal build version.");
        }
        return new Version(parts[0], parts[1], parts[2], parts[3]) <= new Version(0, 8, 4, 0) ? product
            : $"{parts[0] + 1}.{parts[1]}.{parts[2] * 100 + parts[3]}{match.Groups[5].Value}";
    }

    internal static string ProductVersion(string package)
    {
        var split = package.Split('-', 2);
        var version = Version.Parse(split[0]);
        if (version <= new Version(0, 8, 4)) return package;
        // A package string with a fourth part can never come from PackageVersion, so it is
        // rejected.
        if (version.Major < 1 || version.Revision >= 0)
            throw new FormatException("Invalid Lorrolor package version.");
        var product = $"{version.Major - 1}.{version.Minor}.{version.Build / 100}" +
                      (version.Build % 100 == 0 ? "" : $".{version.Build % 100}") +
                      (split.Length == 2 ? "-" + split[1] : "");
        // The round trip rejects forms such as 1.9.0102 or 1.8.400, which decode to products that
        // map back to a different string.
        if (PackageVersion(product) != package)
            throw new FormatException("Non-canonical Lorrolor package version.");
        return product;
    }

    [GeneratedRegex(@"\A(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:\.([1-9]\d*))?(-build\.\d{8}\.[1-9]\d*)?\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex Product();
}
