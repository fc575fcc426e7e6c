/*
 * Splits a large parameter set into batches, runs one query per batch and streams the combined
 * results; it also joins integers into a comma-separated list for queries.
 */
namespace Oblatix.CyveTor.Server
{
    public static class QueryHelper
    {
        private const int DefaultMaxParameterCount = 100;

        public static IEnumerable<TResult> SplitQueryExecution<TParameter, TResult>(
            IEnumerable<TParameter> parameters,
            Func<IEnumerable<TParameter>, IEnumerable<TResult>> executeQuery)
        {
            return SplitQueryExecution(DefaultMaxParameterCount, parameters, executeQuery);
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until the caller enumerates it. With 250
        /// parameters and a limit of 100, executeQuery gets batches of 100, 100 and 50. With no
        /// parameters it is never called. A limit of zero or less never equals the count, so every
        /// parameter lands in one final batch.
        /// </summary>
        public static IEnumerable<TResult> SplitQueryExecution<TParameter, TResult>(
            int maxParameterCount,
            IEnumerable<TParameter> parameters,
            Func<IEnumerable<TParameter>, IEnumerable<TResult>> executeQuery)
        {
            var list = new List<TParameter>();

            foreach (var p in parameters)
            {
                list.Add(p);

                if (list.Count == maxParameterCount)
                {
                    // Each batch's results are fully enumerated before the list is cleared and
                    // refilled, so a lazy query built over the list still sees its own batch.
                    foreach (var result in executeQuery(list))
                    {
                        yield return result;
                    }

                    list.Clear();
                }
            }

            if (list.Count > 0)
            {
                foreach (var result in executeQuery(list))
                {
                    yield return result;
                }
            }
        }

        public static string GetInt32Array(IEnumerable<int> values)
        {
            // Values 1, 2, 3 give "1,2,3"; an empty sequence joins to "" and throws below.
            var result = string.Join(",", values);

            if (result == "")
            {
                throw new ArgumentException("values");
            }

            return result;
        }
    }
}
