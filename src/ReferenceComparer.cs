using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DiagLayer
{
    // Compares by reference identity, ignoring any Equals/GetHashCode
    // overrides on the compared type.
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
        public bool Equals(T x, T y) => ReferenceEquals(x, y);
        /// <summary>
        /// Identity hash, consistent with ReferenceEquals, even for types overriding GetHashCode.
        /// </summary>
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
