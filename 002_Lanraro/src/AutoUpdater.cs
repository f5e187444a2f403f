using System;
using System.Collections.Generic;

namespace Lanraro;

// One item in releases.json.
public sealed class AppRelease
{
    public string Version { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string Date { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null, so a release without notes can be listed
    /// without a null check.
    /// </summary>
    public string[] Notes { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Download size in bytes; 0 when the feed omits it.
    /// </summary>
    public long Bytes { get; set; }

    // Runtime-only badge state.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLatest44 { get; set; }

    // Flat formatting property for XAML Header bindings.
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayVersion44 => (string.IsNullOrEmpty(DisplayVersion) ? Version : DisplayVersion)
                                    + (IsLatest44 ? " · NEW!" : "");

    // Plain-text rendering — used anywhere WPF falls back to ToString()
    // (ListBox.DisplayMemberPath unset, ComboBox legacy paths, etc).
    public override string ToString() => DisplayVersion44;
}

/// <summary>
/// Root of releases.json: the newest version string plus every release record.
/// </summary>
public sealed class ReleaseFeed
{
    public string Latest { get; set; } = "";
    public List<AppRelease> Releases { get; set; } = new();
}
