using System.Collections.Generic;

namespace Prinetor.Windows.Shared.Helpers
{
    public static class ListExtensions
    {
        /// <summary>
        /// Splits a list into batches of at most size items, in order; 2,500 items in 1000s give
        /// 3 batches.
        /// </summary>
        public static List<List<T>> Split<T>(this IList<T> list, int size)
        {
            var batches = new List<List<T>>();
            for (int i = 0; i < list.Count; i += size)
            {
                var batch = new List<T>(size);
                for (int j = i; j < i + size && j < list.Count; j++)
                {
                    batch.Add(list[j]);
                }
                batches.Add(batch);
            }
            return batches;
        }
    }
}
