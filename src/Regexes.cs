/*
 * Compile-time generated regular expressions that check whole strings: player names, hostnames,
 * hex colours, 0x-prefixed dff/txd file names and 64-digit hex strings.
 */
using System.Text.RegularExpressions;

namespace ZenviVo;

public static partial class Regexes
{
    [GeneratedRegex("^[A-Za-z0-9_\\[\\]\\.\\$\\(\\)@=]{3,24}$")]
    public static partial Regex PlayerNameRegex();

    /// <summary>
    /// Starts and ends alphanumeric; length runs from 1 to 253 characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9.\\-]{0,251}[A-Za-z0-9])?$")]
    public static partial Regex HostnameRegex();

    /// <summary>
    /// Accepts six hex digits, or eight with two extra.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?$")]
    public static partial Regex HexColorRegex();

    [GeneratedRegex(@"\A0x[0-9a-fA-F]{1,8}\.(?:dff|txd)\z", RegexOptions.IgnoreCase)]
    public static partial Regex ModelFileNameRegex();

    [GeneratedRegex(@"\A[0-9a-fA-F]{64}\z")]
    public static partial Regex HexDigest64Regex();
}
