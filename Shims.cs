// Members that the code calls and net48 lacks; compiled into every program.
namespace System
{
    internal static class NetShims
    {
        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
        {
            var result = new Text.StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
