namespace System;

/// <summary>
/// .NET Framework's Split knows no TrimEntries. StringSplitOptions.TrimEntries is given here as a
/// value of its own type, so `RemoveEmptyEntries | TrimEntries` reaches the Split overloads below,
/// which trim each part before empties are removed, as newer runtimes do.
/// </summary>
public readonly struct TrimmedSplitOptions
{
    private TrimmedSplitOptions(StringSplitOptions options) => Options = options;

    public StringSplitOptions Options { get; }

    public static TrimmedSplitOptions operator |(StringSplitOptions left, TrimmedSplitOptions right) =>
        new(left | right.Options);
}

public static class TrimmedSplitExtensions
{
    extension(StringSplitOptions)
    {
        public static TrimmedSplitOptions TrimEntries => default;
    }

    extension(string value)
    {
        public string[] Split(char separator, TrimmedSplitOptions options) => value.Split([separator], options);

        public string[] Split(char[] separators, TrimmedSplitOptions options)
        {
            var parts = value.Split(separators).Select(part => part.Trim());
            return (options.Options & StringSplitOptions.RemoveEmptyEntries) != 0
                ? parts.Where(part => part.Length > 0).ToArray()
                : parts.ToArray();
        }
    }
}
