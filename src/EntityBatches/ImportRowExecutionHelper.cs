/*
 * Runs an async worker over a list of items, scheduled by the mode in the options: one at a time,
 * bounded-parallel across the whole list, bounded-parallel chunk by chunk, or every item of a
 * chunk started at once and awaited together. Both ProcessAsync overloads share the degree and
 * chunk-size resolvers. The result-returning overload writes each result at its item's index, so
 * output order matches input order whatever order workers finish in. Neither overload passes a
 * cancellation token to the worker; cancellation is only checked between items or enforced by
 * Parallel.ForEachAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public static class ImportRowExecutionHelper
{
    /// <summary>
    /// A non-positive setting falls back to the processor count, for example 0 on an 8-core machine
    /// gives 8, while 3 stays 3; the final Math.Max keeps the result at least 1.
    /// </summary>
    public static int ResolveMaxDegreeOfParallelism(EntityBatchImportExecutionOptions options)
    {
        var maxDegree = options.MaxDegreeOfParallelism;
        if (maxDegree <= 0)
        {
            maxDegree = Environment.ProcessorCount;
        }

        return Math.Max(1, maxDegree);
    }

    /// <summary>
    /// Clamps to at least 1, because Enumerable.Chunk throws for a size below 1; for example 0 or
    /// -5 becomes 1.
    /// </summary>
    public static int ResolveChunkSize(EntityBatchImportExecutionOptions options)
    {
        return Math.Max(1, options.ChunkSize);
    }

    public static async Task ProcessAsync<T>(
        IReadOnlyList<T> items,
        Func<T, Task> worker,
        EntityBatchImportExecutionOptions options,
        CancellationToken cancellationToken = default)
    {
        // Returns before the mode is examined, so an empty list never throws for an unknown mode.
        if (items.Count == 0)
        {
            return;
        }

        var maxDegreeOfParallelism = ResolveMaxDegreeOfParallelism(options);
        var chunkSize = ResolveChunkSize(options);

        switch (options.Mode)
        {
            case EntityBatchImportExecutionMode.Sequential:
                foreach (var item in items)
                {
                    // Checked before each item, so an item already started still runs to
                    // completion.
                    cancellationToken.ThrowIfCancellationRequested();
                    await worker(item).ConfigureAwait(false);
                }

                break;

            case EntityBatchImportExecutionMode.Parallel:
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = cancellationToken
                };

                // Iterates indices rather than items; Parallel.ForEachAsync stops starting new
                // items once cancelled and then throws OperationCanceledException, but the worker
                // never receives the ct token.
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, items.Count),
                    parallelOptions,
                    async (i, ct) => await worker(items[i]).ConfigureAwait(false)).ConfigureAwait(false);
                break;

            case EntityBatchImportExecutionMode.ChunkedParallel:
                var chunkParallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = cancellationToken
                };

                // Each chunk finishes completely before the next one starts, and the parallelism
                // limit applies within a chunk; for example, 10 items with chunk size 4 run as 4,
                // then 4, then 2.
                foreach (var chunk in items.Chunk(chunkSize))
                {
                    // Chunk yields arrays, so the cast normally succeeds and the spread copy is
                    // only a fallback.
                    var chunkArray = chunk as T[] ?? [.. chunk];
                    await Parallel.ForEachAsync(
                        Enumerable.Range(0, chunkArray.Length),
                        chunkParallelOptions,
                        async (i, ct) => await worker(chunkArray[i]).ConfigureAwait(false)).ConfigureAwait(false);
                }

                break;

            case EntityBatchImportExecutionMode.Chunked:
                // Unlike ChunkedParallel, this mode ignores the degree limit: every item in a
                // chunk starts immediately, so the chunk size alone bounds concurrency.
                foreach (var chunk in items.Chunk(chunkSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var chunkArray = chunk as T[] ?? [.. chunk];

                    var tasks = new List<Task>(chunkArray.Length);
                    foreach (var item in chunkArray)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        tasks.Add(worker(item));
                    }

                    // Waits for every task in the chunk before rethrowing a failure, so the
                    // remaining workers of a failing chunk still finish; later chunks are not
                    // started.
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                }

                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(options), options.Mode, null);
        }
    }

    public static async Task<TResult[]> ProcessAsync<TItem, TResult>(
        IReadOnlyList<TItem> items,
        Func<TItem, Task<TResult>> worker,
        EntityBatchImportExecutionOptions options,
        CancellationToken cancellationToken = default)
    {
        if (items.Count == 0)
        {
            return [];
        }

        // Preallocated so parallel workers each write only their own slot and never contend for an
        // index.
        var results = new TResult[items.Count];
        var maxDegreeOfParallelism = ResolveMaxDegreeOfParallelism(options);

        switch (options.Mode)
        {
            case EntityBatchImportExecutionMode.Sequential:
                for (var i = 0; i < items.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    results[i] = await worker(items[i]).ConfigureAwait(false);
                }

                break;

            case EntityBatchImportExecutionMode.Parallel:
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = cancellationToken
                };

                // Each worker stores its result at its own index i, keeping results aligned with
                // items.
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, items.Count),
                    parallelOptions,
                    async (i, ct) => results[i] = await worker(items[i]).ConfigureAwait(false)).ConfigureAwait(false);
                break;

            case EntityBatchImportExecutionMode.ChunkedParallel:
                // Only the chunked modes resolve a chunk size in this overload.
                var chunkSize = ResolveChunkSize(options);
                var chunkParallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = cancellationToken
                };

                var start = 0;
                foreach (var chunk in items.Chunk(chunkSize))
                {
                    var chunkArray = chunk as TItem[] ?? [.. chunk];
                    // The chunk's first global index, copied per chunk for the lambda; for
                    // example, with chunk size 4, item i=2 of the second chunk lands at
                    // results[4+2] = results[6].
                    var chunkStart = start;
                    await Parallel.ForEachAsync(
                        Enumerable.Range(0, chunkArray.Length),
                        chunkParallelOptions,
                        async (i, ct) => results[chunkStart + i] = await worker(chunkArray[i]).ConfigureAwait(false)).ConfigureAwait(false);
                    // Advances by the actual chunk length, since the last chunk may be shorter.
                    start += chunkArray.Length;
                }

                break;

            case EntityBatchImportExecutionMode.Chunked:
                var offset = 0;
                foreach (var chunk in items.Chunk(ResolveChunkSize(options)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var chunkArray = chunk as TItem[] ?? [.. chunk];

                    var tasks = new List<Task<TResult>>(chunkArray.Length);
                    foreach (var item in chunkArray)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        tasks.Add(worker(item));
                    }

                    // WhenAll returns results in task order, which matches the chunk order; for
                    // example, with 10 items and chunk size 4, the third chunk copies its 2
                    // results into results[8] and results[9].
                    var chunkResults = await Task.WhenAll(tasks).ConfigureAwait(false);
                    Array.Copy(chunkResults, 0, results, offset, chunkResults.Length);
                    offset += chunkResults.Length;
                }

                break;

            default:
                // Reached only for a mode value that isn't one of the four enum members, such as a
                // cast integer.
                throw new ArgumentOutOfRangeException(nameof(options), options.Mode, null);
        }

        return results;
    }
}
