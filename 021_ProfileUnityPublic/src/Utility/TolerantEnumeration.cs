/*
 * Feeds each element of a sequence to a callback and records failures from the enumerator or the
 * callback instead of throwing. It gives up only after too many failures in a row. The returned
 * result carries the count collected, the recorded exceptions and whether the run stopped early.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Utility
{

    public sealed class TolerantEnumerationResult
    {
        internal TolerantEnumerationResult(int collected, IList<Exception> failures, bool abandoned)
        {
            Collected = collected;
            Failures = failures ?? new List<Exception>();
            Abandoned = abandoned;
        }

        public int Collected { get; }
        public IList<Exception> Failures { get; }
        public bool Abandoned { get; }
        /// <summary>
        /// True when any failure was recorded, even if enumeration then ran to the end; Dispose
        /// failures are never recorded here.
        /// </summary>
        public bool IsPartial => Failures.Count > 0;
    }

    public static class TolerantEnumeration
    {
        public const int DefaultMaxConsecutiveFailures = 16;

        public static TolerantEnumerationResult ForEach<T>(
            IEnumerable<T> source,
            Action<T> collect,
            Action<Exception> onFailure = null,
            int maxConsecutiveFailures = DefaultMaxConsecutiveFailures)
        {
            if (collect == null)
                throw new ArgumentNullException(nameof(collect));

            var failures = new List<Exception>();

            if (source == null)
                return new TolerantEnumerationResult(0, failures, abandoned: false);

            // Values below 1 become 1, so the first failure abandons the run.
            if (maxConsecutiveFailures < 1)
                maxConsecutiveFailures = 1;

            var collected = 0;
            var consecutiveFailures = 0;

            IEnumerator<T> enumerator;
            try
            {
                enumerator = source.GetEnumerator();
            }
            catch (Exception ex)
            {
                failures.Add(ex);
                if (onFailure != null) onFailure(ex);
                // A source that cannot produce an enumerator counts as abandoned, with that single
                // failure recorded.
                return new TolerantEnumerationResult(0, failures, abandoned: true);
            }

            if (enumerator == null)
                return new TolerantEnumerationResult(0, failures, abandoned: false);

            try
            {
                while (true)
                {
                    T current;
                    try
                    {
                        // When MoveNext or Current fails, the failure is recorded and MoveNext is
                        // simply called again; whether the source can advance past the fault
                        // depends on the source.
                        if (!enumerator.MoveNext())
                            break;
                        current = enumerator.Current;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(ex);
                        if (onFailure != null) onFailure(ex);

                        // Only a successful collect resets the counter, not a successful MoveNext.
                        // With the default of 16, the sixteenth failure in a row returns early,
                        // and the finally block still disposes the enumerator.
                        if (++consecutiveFailures >= maxConsecutiveFailures)
                            return new TolerantEnumerationResult(collected, failures, abandoned: true);

                        continue;
                    }

                    try
                    {
                        collect(current);
                        collected++;
                        consecutiveFailures = 0;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(ex);
                        if (onFailure != null) onFailure(ex);

                        if (++consecutiveFailures >= maxConsecutiveFailures)
                            return new TolerantEnumerationResult(collected, failures, abandoned: true);
                    }
                }
            }
            finally
            {
                try
                {
                    // A Dispose exception goes to onFailure but not into Failures. An exception
                    // thrown by onFailure itself is not caught and escapes ForEach.
                    enumerator.Dispose();
                }
                catch (Exception ex)
                {
                    if (onFailure != null) onFailure(ex);
                }
            }

            return new TolerantEnumerationResult(collected, failures, abandoned: false);
        }
    }
}
