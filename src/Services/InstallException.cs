/*
 * Carries a string-table key instead of text, so Message is translated through Strings.T each time
 * it is read, with format arguments when some were given. Describe returns the raw key for these
 * exceptions and the plain message for any other.
 */
using System;

namespace OBSALIX.Launcher.Services;

// Install/uninstall failure carrying a string-table key and its format arguments.
public sealed class InstallException : Exception
{
    public string Key { get; }

    public object[] Args { get; }

    public InstallException(string key, params object[] args)
        : base(key)
    {
        Key = key;
        Args = args;
    }

    private InstallException(Exception inner, string key, object[] args)
        : base(key, inner)
    {
        Key = key;
        Args = args;
    }

    public static InstallException Wrap(Exception inner, string key, params object[] args)
        => new(inner, key, args);

    public override string Message
        => Args.Length != 0 ? Strings.T(Key, Args) : Strings.T(Key);

    public static string Describe(Exception ex)
        => ex is InstallException ie ? ie.Key : ex.Message;
}
