// Stand-in for the CMS host: the extension methods and the Attempt type that the project calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Umbraco.Core
{
    public struct Attempt<T>
    {
        public Attempt(bool success, T result)
        {
            Success = success;
            Result = result;
        }

        public bool Success { get; private set; }
        public T Result { get; private set; }
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// Converts through the type's converter (strings of Guid, bool, int, …); a failure gives
        /// an unsuccessful attempt with the default value.
        /// </summary>
        public static Attempt<T> TryConvertTo<T>(this object input)
        {
            if (input is T)
                return new Attempt<T>(true, (T)input);
            if (input == null)
                return new Attempt<T>(false, default(T));
            try
            {
                var converter = TypeDescriptor.GetConverter(typeof(T));
                if (converter.CanConvertFrom(input.GetType()))
                    return new Attempt<T>(true, (T)converter.ConvertFrom(null, CultureInfo.InvariantCulture, input));
                return new Attempt<T>(true, (T)Convert.ChangeType(input, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                return new Attempt<T>(false, default(T));
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// "MyMacroView" gives "My Macro View".
        /// </summary>
        public static string SplitPascalCasing(this string value)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                if (i > 0 && char.IsUpper(value[i]) && !char.IsUpper(value[i - 1]) && value[i - 1] != ' ')
                    builder.Append(' ');
                builder.Append(value[i]);
            }
            return builder.ToString();
        }

        public static string ToFirstUpperInvariant(this string value)
        {
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Keeps letters and digits, drops the rest, and camel-cases the words: "My Macro View"
        /// gives "myMacroView"; with camel set the first word keeps its first letter's case.
        /// </summary>
        public static string ToSafeAlias(this string value, bool camel)
        {
            var words = new string(value.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var builder = new StringBuilder();
            foreach (var word in words)
            {
                if (builder.Length == 0)
                    builder.Append(camel ? word : char.ToLowerInvariant(word[0]) + word.Substring(1));
                else
                    builder.Append(char.ToUpperInvariant(word[0]) + word.Substring(1));
            }
            var alias = builder.ToString();
            return alias.Length > 0 && char.IsDigit(alias[0]) ? "_" + alias : alias;
        }
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class
        {
            return items.Where(x => x != null);
        }
    }
}

namespace umbraco.interfaces
{
    /// <summary>
    /// A data type of the host's legacy API, known by its id.
    /// </summary>
    public interface IDataType
    {
        System.Guid Id { get; }
    }
}
