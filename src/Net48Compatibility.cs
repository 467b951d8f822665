using System.Diagnostics;

namespace PubgLatencyOptimizer;

/// <summary>
/// Newer BCL members the code uses that .NET Framework 4.8 and the Polyfill package lack.
/// </summary>
internal static class Net48Compatibility
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(string)
    {
        public static string Concat(ReadOnlySpan<char> first, ReadOnlySpan<char> second, ReadOnlySpan<char> third)
            => first.ToString() + second.ToString() + third.ToString();
    }

    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var builder = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            builder.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return builder.Append(value, start, value.Length - start).ToString();
    }
}
