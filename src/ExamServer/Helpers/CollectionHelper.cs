namespace IXRARIX.ExamServer.Helpers
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Null and empty collections are treated the same.
    /// </summary>
    public static class CollectionHelper
    {
        public static bool IsNotEmpty<T>(this IEnumerable<T> source) => source != null && source.Any();

        public static bool IsEmpty<T>(this IEnumerable<T> source) => !IsNotEmpty(source);
    }
}
