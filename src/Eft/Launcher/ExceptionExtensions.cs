using System;

namespace Eft.Launcher
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// True if the exception, one of its inner exceptions or one of an AggregateException's inner exceptions is
        /// a T that matches.
        /// </summary>
        public static bool Contains<T>(this Exception exception, Func<T, bool> predicate) where T : Exception
        {
            if (exception == null) return false;
            if (exception is T t && predicate(t)) return true;
            if (exception is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    if (inner.Contains(predicate)) return true;
            return exception.InnerException.Contains(predicate);
        }
    }
}
