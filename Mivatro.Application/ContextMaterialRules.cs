/*
 * Accepts text only if it is non-null, has no control characters other than newline, return and
 * tab, and fits within byteLimit bytes of strict UTF-8.
 */
using System.Text;

namespace Mivatro.Application;

public static class ContextMaterialRules
{
    public static bool ValidText(string? value, int byteLimit, bool allowEmpty)
    {
        if (value is null || (!allowEmpty && value.Length == 0) || value.Length > byteLimit)
            return false;
        if (value.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t'))
            return false;
        // A lone surrogate makes the strict encoder throw, which rejects the text.
        try { return StrictUtf8.GetByteCount(value) <= byteLimit; }
        catch (EncoderFallbackException) { return false; }
    }

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
