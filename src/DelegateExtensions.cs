/*
 * Invokes an optional single-argument callback, doing nothing when no callback is given.
 */
using System;

namespace PPatch
{
    internal static class DelegateExtensions
    {
        public static void Raise<T>(this Action<T> action, T value)
        {
            if (action == null) return;
            action.Invoke(value);
        }
    }
}
