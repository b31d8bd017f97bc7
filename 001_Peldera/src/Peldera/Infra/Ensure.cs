/*
 * Argument guards that throw ArgumentException, with the parameter's name, when a value is null or
 * a string is null, empty or whitespace.
 */
using System;

namespace Peldera.Infra
{
    public static class Ensure
    {
        public static void NotNull(string name, object value)
        {
            if (value == null) throw new ArgumentException($"{name} must not be null", name);
        }

        public static void NotNullOrWhitespace(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"{name} must not be null or whitespace", name);
        }
    }
}
