using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.Sync;

// One bad pattern must not abort the whole sync: an evaluation error means
// "no match" with a warning, and the pattern is skipped for the rest of the
// sync instead of recompiling and re-timing out on every object.
public sealed class ConditionRegex
{
    /// <summary>
    /// Lives for one sync; a new instance retries previously failed patterns.
    /// </summary>
    private readonly Dictionary<string, string> _failedPatterns = new(StringComparer.Ordinal);
    public bool TryIsMatch(string input, string pattern, out bool matched, out string? error)
    {
        matched = false;
        error = null;
        // Cached failures return the stored error without re-running the regex.
        if (_failedPatterns.TryGetValue(pattern, out error)) return false;
        try
        {
            // Matching is case-insensitive with a one-second timeout per evaluation.
            matched = Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
            return true;
        }
        catch (RegexMatchTimeoutException)
        {
            error = "Regex evaluation exceeded one second; this pattern was skipped for the remainder of this sync.";
            _failedPatterns[pattern] = error;
            return false;
        }
        catch (ArgumentException ex)
        {
            error = "Invalid regex pattern: " + ex.Message;
            _failedPatterns[pattern] = error;
            return false;
        }
    }
}
