/*
 * Adapts a Comparison<T> delegate to IComparer<T>, so a lambda can go where a comparer object is
 * required.
 */
namespace EVVETIA {
    using System;
    using System.Collections.Generic;

    public class MakeComparer<T> : IComparer<T> {
        private Comparison<T> ComparisonMethod;

        public MakeComparer(Comparison<T> GenericComparisonMethod) {
            this.ComparisonMethod = GenericComparisonMethod;
        }

        public int Compare(T x, T y) {
            return this.ComparisonMethod(x, y);
        }
    }
}
