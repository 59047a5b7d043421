/*
 * Holds the build's version numbers and computes a channel label once in the static constructor;
 * ToVersionString appends it unless the label is "payload".
 */
using System;

static class BuildInfo {
    internal static int MajorVersion = 3;
    internal static int MinorVersion = 10;
    internal static int BuildNumber = 3573;
    internal static int Revision = 5871;
    internal static string ChannelName = "GALDEZO_VERSION_SUPPLEMENT";
    internal static string ChannelLabel = "payload";

    static BuildInfo() {
        // Blank names and unexpanded placeholder tokens keep the default label.
        if ( string.IsNullOrWhiteSpace( ChannelName ) || ChannelName.Equals( "${assembly-suppl}", StringComparison.OrdinalIgnoreCase ) || ChannelName.Equals( "$(assembly-suppl)", StringComparison.OrdinalIgnoreCase ) ) return;
        if ( ChannelName.StartsWith( "-Placeholder", StringComparison.OrdinalIgnoreCase ) ) return;
        ChannelLabel = ChannelName;
    }

    internal static string ToVersionString() {
        // With the values here, ChannelName passes every check, giving
        // "3.10.3573.5871-GALDEZO_VERSION_SUPPLEMENT".
        return $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{Revision}{(!ChannelLabel.Equals("payload") ? $"-{ChannelLabel}" : "")}";
    }
}
