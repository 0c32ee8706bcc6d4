using System;

namespace PPatch
{
    internal static class DelegateExt
    {
        public static void Raise<T>(this Action<T> action, T value)
        {
            if (action == null) return;
            action.Invoke(value);
        }
    }
}
