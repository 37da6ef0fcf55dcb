// Stand-in for the maker's PC.Framework.Core framework, which can't be had: the string extension the service calls.
namespace PC.Framework.Core.Extensions;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
