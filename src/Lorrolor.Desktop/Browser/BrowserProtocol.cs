/*
 * Validates JSON browser requests and builds JSON replies. ValidateRequest checks for duplicate
 * keys first, then the envelope fields, then the timeout. The typed readers report bad values by
 * throwing BrowserFailure with a short code, and Success and Failure wrap data or a code in an ok
 * envelope. Other helpers check ids, profile scopes and http(s) URLs, derive a hashed profile
 * directory, and clamp surface sizes.
 */
namespace Lorrolor.Desktop.Browser;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class BrowserProtocol
{
  public const int Version = 1;
  public const int MaxRequestLength = 128 * 1024;
  public const int MaxOcclusions = 128;
  public const double MinSurfaceSize = 1;
  public const double MaxSurfaceSize = 16_384;

  /// <summary>
  /// Accepts 1 to 200 ASCII letters, digits, hyphens or underscores.
  /// </summary>
  public static bool IsOpaqueId(string? value) =>
    value is { Length: > 0 and <= 200 } && value.All(c => char.IsAsciiLetterOrDigit(c) | c is '-' or '_');

  public static bool IsProfileScope(string? value) =>
    value is { Length: > 0 and <= 512 }
    && value != "anonymous"
    && !value.Any(char.IsControl)
    && !string.IsNullOrWhiteSpace(value);

  public static bool IsHttpUrl(string? value)
  {
    // Cheap string checks run before Uri parsing: the length, an http or https prefix in any case,
    // and no control, whitespace or backslash characters.
    if (value is not { Length: > 0 and <= 16_384 }
      || (!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        && !value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
      || value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\')
      || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
    {
      return false;
    }
    return uri.Scheme is "https" or "http" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
  }

  public static string ProfileDirectory(string browserRoot, string connectionId, string profileScope)
  {
    if (!Path.IsPathFullyQualified(browserRoot)
      || string.IsNullOrWhiteSpace(connectionId)
      || !IsProfileScope(profileScope))
    {
      throw new ArgumentException("invalid_profile");
    }
    // The three parts are serialized as a JSON array so that their boundaries stay distinct:
    // ("a","bc") and ("ab","c") hash differently. The SHA-256 digest becomes 64 lowercase hex
    // characters.
    var canonical = JsonSerializer.Serialize(new[]
    {
      "browser-profile-v1", connectionId, profileScope
    });
    var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    return Path.Combine(browserRoot, "Profiles", scope);
  }

  /// <summary>
  /// Returns the fallback for non-object input, a missing property or a non-string value, so a
  /// number yields the fallback rather than an error.
  /// </summary>
  internal static string Text(JsonElement obj, string name, string fallback = "") =>
    obj.ValueKind == JsonValueKind.Object
      && obj.TryGetProperty(name, out var value)
      && value.ValueKind == JsonValueKind.String
      ? value.GetString()!
      : fallback;

  /// <summary>
  /// Returns default, whose ValueKind is Undefined, and callers test for that kind to treat a field
  /// as absent.
  /// </summary>
  internal static JsonElement Property(JsonElement obj, string name) =>
    obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value)
      ? value
      : default;

  internal static bool Boolean(JsonElement obj, string name, bool fallback = false)
  {
    var value = Property(obj, name);
    if (value.ValueKind == JsonValueKind.Undefined)
    {
      return fallback;
    }
    // A present value that is not a boolean, including null, throws instead of using the fallback.
    if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
    {
      throw new BrowserFailure("invalid_args");
    }
    return value.GetBoolean();
  }

  internal static double Number(JsonElement obj, string name)
  {
    var value = Property(obj, name);
    // Missing properties and numbers beyond double range, such as 1e400, are rejected here.
    if (value.ValueKind != JsonValueKind.Number
      || !value.TryGetDouble(out var number)
      || !double.IsFinite(number))
    {
      throw new BrowserFailure("invalid_args");
    }
    return number;
  }

  /// <summary>
  /// Names are compared ordinally within each object, and a repeat at any depth fails the whole
  /// request.
  /// </summary>
  internal static void RejectDuplicateKeys(JsonElement value)
  {
    if (value.ValueKind == JsonValueKind.Object)
    {
      var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var property in value.EnumerateObject())
      {
        if (!names.Add(property.Name))
        {
          throw new BrowserFailure("invalid_request");
        }
        RejectDuplicateKeys(property.Value);
      }
    }
    else if (value.ValueKind == JsonValueKind.Array)
    {
      foreach (var element in value.EnumerateArray())
      {
        RejectDuplicateKeys(element);
      }
    }
  }

  internal static void ValidateRequest(JsonElement request, string windowId)
  {
    RejectDuplicateKeys(request);
    // A missing or non-numeric protocolVersion throws invalid_args from Number rather than
    // invalid_request.
    if (request.ValueKind != JsonValueKind.Object
      || Number(request, "protocolVersion") != Version
      || Text(request, "windowId") != windowId
      || Text(request, "requestId") is not { Length: > 0 and <= 200 })
    {
      throw new BrowserFailure("invalid_request");
    }
    if (Property(request, "args").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
    {
      throw new BrowserFailure("invalid_args");
    }
    if (Text(request, "command") is not { Length: > 0 and <= 100 })
    {
      throw new BrowserFailure("invalid_request");
    }
    // These ids are optional, but a present non-string value reads as empty and fails.
    foreach (var name in new[] { "tabId", "surfaceId" })
    {
      if (Property(request, name).ValueKind != JsonValueKind.Undefined
        && !IsOpaqueId(Text(request, name)))
      {
        throw new BrowserFailure("invalid_request");
      }
    }
    // Called only so that a bad timeoutMs fails up front; the returned value is discarded.
    RequestTimeout(request);
  }

  internal static double RequestTimeout(JsonElement request)
  {
    // Defaults to 5000 ms. A given value must be from 1 to 120000 inclusive, so 0 gives
    // invalid_timeout.
    if (Property(request, "timeoutMs").ValueKind == JsonValueKind.Undefined)
    {
      return 5_000;
    }
    var timeout = Number(request, "timeoutMs");
    if (timeout is < 1 or > 120_000)
    {
      throw new BrowserFailure("invalid_timeout");
    }
    return timeout;
  }

  internal static string InitialUrl(bool mount, JsonElement args)
  {
    var value = Property(args, "url");
    if (mount)
    {
      // A mount always starts blank and refuses any url, even about:blank.
      if (value.ValueKind != JsonValueKind.Undefined)
      {
        throw new BrowserFailure("explicit_navigate_required");
      }
      return "about:blank";
    }
    if (value.ValueKind == JsonValueKind.Undefined)
    {
      return "about:blank";
    }
    // A non-string url reads as empty, so it is reported as blocked_scheme.
    var url = Text(args, "url");
    if (url != "about:blank" && !IsHttpUrl(url))
    {
      throw new BrowserFailure("blocked_scheme");
    }
    return url;
  }

  internal static void ValidateLayout(JsonElement args)
  {
    ValidateRect(Property(args, "bounds"));
    // deviceScaleFactor is read from the same bounds object and must lie between 0.1 and 16.
    var scale = Number(Property(args, "bounds"), "deviceScaleFactor");
    if (scale is < 0.1 or > 16)
    {
      throw new BrowserFailure("invalid_bounds");
    }
    var occlusions = Property(args, "occlusions");
    if (occlusions.ValueKind == JsonValueKind.Undefined)
    {
      return;
    }
    if (occlusions.ValueKind != JsonValueKind.Array || occlusions.GetArrayLength() > MaxOcclusions)
    {
      throw new BrowserFailure("invalid_occlusions");
    }
    foreach (var value in occlusions.EnumerateArray())
    {
      ValidateRect(value);
    }
  }

  internal static void ValidateRect(JsonElement value)
  {
    var x = Number(value, "x");
    var y = Number(value, "y");
    var width = Number(value, "width");
    var height = Number(value, "height");
    // Positions may be negative; sizes must be 0 to 100000, so zero-size rectangles pass.
    if (Math.Abs(x) > 100_000
      || Math.Abs(y) > 100_000
      || width is < 0 or > 100_000
      || height is < 0 or > 100_000)
    {
      throw new BrowserFailure("invalid_bounds");
    }
  }

  public static (double width, double height) ArrangedSurfaceSize(double width, double height, double scale)
  {
    // For example, 800 by 600 at scale 2 gives 1600 by 1200, 10000 at scale 2 clamps to 16384, and
    // a NaN or infinite product becomes 1.
    var deviceWidth = width * scale;
    var deviceHeight = height * scale;
    return (
      double.IsFinite(deviceWidth) ? Math.Clamp(deviceWidth, MinSurfaceSize, MaxSurfaceSize) : MinSurfaceSize,
      double.IsFinite(deviceHeight) ? Math.Clamp(deviceHeight, MinSurfaceSize, MaxSurfaceSize) : MinSurfaceSize);
  }

  internal static string Success(object? data = null) =>
    JsonSerializer.Serialize(new { ok = true, data });

  internal static string Failure(string error) =>
    JsonSerializer.Serialize(new { ok = false, error });
}

internal sealed class BrowserFailure(string code) : Exception(code);
