/*
 * Checks batching rules that sit outside the main workflow. ImportRowExecutionHelper is called
 * directly with a built options object to test ordering, concurrency and option fallbacks in each
 * execution mode. The remaining classes cover how app services are bound to row types, how
 * download tokens are tied to one batch and one purpose, and how bad files or cells surface. The
 * token and file classes go through the same Batches client as the workflow tests.
 */
using System.Collections.Concurrent;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Host;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Validation;

namespace Ixtetor.Galralin.Batching.Tests;

public class ImportRowExecutionHelperTests
{
    /// <summary>
    /// Builds import execution options with a chunk size of 3 and a degree of 0 unless told
    /// otherwise. A degree of 0 resolves to the processor count.
    /// </summary>
    private static EntityBatchImportExecutionOptions Options(EntityBatchImportExecutionMode mode, int chunkSize = 3, int degree = 0)
        => new() { Mode = mode, ChunkSize = chunkSize, MaxDegreeOfParallelism = degree };

    [Theory]
    [InlineData(EntityBatchImportExecutionMode.Sequential)]
    [InlineData(EntityBatchImportExecutionMode.Parallel)]
    [InlineData(EntityBatchImportExecutionMode.ChunkedParallel)]
    [InlineData(EntityBatchImportExecutionMode.Chunked)]
    public async Task Each_mode_visits_every_item_once_and_keeps_results_in_input_order(EntityBatchImportExecutionMode mode)
    {
        var items = Enumerable.Range(0, 10).ToList();
        var visits = new ConcurrentBag<int>();

        // The delay is 10 minus the item, so item 0 waits 10 ms and item 9 waits 1 ms. Later items
        // can finish first, which tests that order is kept by position rather than by completion.
        await ImportRowExecutionHelper.ProcessAsync(items, async item =>
        {
            await Task.Delay(10 - item);
            visits.Add(item);
        }, Options(mode));
        var results = await ImportRowExecutionHelper.ProcessAsync(items, async item =>
        {
            await Task.Delay(10 - item);
            return item * 2;
        }, Options(mode));

        // The bag is unordered, so sorting it and comparing with 0 to 9 shows that each item ran
        // exactly once.
        Assert.Equal(items, visits.Order());
        // The results come back in input order even when later items complete first.
        Assert.Equal(items.Select(x => x * 2), results);
    }

    [Theory]
    [InlineData(EntityBatchImportExecutionMode.ChunkedParallel)]
    [InlineData(EntityBatchImportExecutionMode.Chunked)]
    public async Task Chunked_modes_run_one_chunk_at_a_time(EntityBatchImportExecutionMode mode)
    {
        var running = 0;
        var most = 0;

        // Seven items with a chunk size of 3 form chunks of 3, 3 and 1, and a degree of 8 would
        // allow all 7 at once.
        await ImportRowExecutionHelper.ProcessAsync(Enumerable.Range(0, 7).ToList(), async _ =>
        {
            var now = Interlocked.Increment(ref running);
            InterlockedMax(ref most, now);
            await Task.Delay(30);
            Interlocked.Decrement(ref running);
        }, Options(mode, chunkSize: 3, degree: 8));

        // A peak of exactly 3 shows that the items of a chunk run together while the next chunk
        // waits. This holds in plain Chunked mode too.
        Assert.Equal(3, most);
    }

    [Fact]
    public async Task Empty_input_reads_no_options_and_an_unknown_mode_is_refused()
    {
        // The value 99 is no defined mode, so it reaches the helper's mode check.
        var unknown = Options((EntityBatchImportExecutionMode)99);
        var called = false;

        // Empty input returns before the mode is read, so neither overload throws and the delegate
        // is never called.
        await ImportRowExecutionHelper.ProcessAsync(new List<int>(), _ => Task.FromResult(called = true), unknown);
        var results = await ImportRowExecutionHelper.ProcessAsync(new List<int>(), x => Task.FromResult(x), unknown);

        Assert.False(called);
        Assert.Empty(results);
        // With a single item the unknown mode is reached and raises ArgumentOutOfRangeException in
        // both overloads.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ImportRowExecutionHelper.ProcessAsync([1], _ => Task.CompletedTask, unknown));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ImportRowExecutionHelper.ProcessAsync([1], x => Task.FromResult(x), unknown));
    }

    [Fact]
    public void Degree_and_chunk_size_below_one_fall_back()
    {
        // A degree of zero or below falls back to the processor count, and a positive degree is
        // used as given. Casting 0 to the mode only fills the unused field.
        Assert.Equal(Environment.ProcessorCount, ImportRowExecutionHelper.ResolveMaxDegreeOfParallelism(Options(0, degree: 0)));
        Assert.Equal(Environment.ProcessorCount, ImportRowExecutionHelper.ResolveMaxDegreeOfParallelism(Options(0, degree: -2)));
        Assert.Equal(3, ImportRowExecutionHelper.ResolveMaxDegreeOfParallelism(Options(0, degree: 3)));
        // A chunk size of zero or below falls back to 1. A positive size such as 4 is kept.
        Assert.Equal(1, ImportRowExecutionHelper.ResolveChunkSize(Options(0, chunkSize: 0)));
        Assert.Equal(1, ImportRowExecutionHelper.ResolveChunkSize(Options(0, chunkSize: -5)));
        Assert.Equal(4, ImportRowExecutionHelper.ResolveChunkSize(Options(0, chunkSize: 4)));
    }

    private static void InterlockedMax(ref int target, int value)
    {
        int current;
        // The loop rereads target and retries the swap whenever another thread changed it in
        // between. It stops once target is already at least value.
        while (value > (current = target) && Interlocked.CompareExchange(ref target, value, current) != current)
        {
        }
    }
}

public class EntityBatchAppConfigurationTests
{
    [Fact]
    public void A_service_or_row_type_outside_the_batch_app_services_is_refused()
    {
        // The row and DTO types are read from ProductBatchAppService. EntityBatchesAppService
        // carries no row type, so asking for one throws.
        Assert.Equal((typeof(ProductBatchRow), typeof(CreateProductBatchRowDto)), EntityBatchAppHelper.GetServiceRowAndRowDtoTypes(typeof(ProductBatchAppService)));
        Assert.Throws<GalralinException>(() => EntityBatchAppHelper.GetServiceRowType(typeof(EntityBatchesAppService)));

        var options = new EntityBatchAppOptions();
        // AddService files the config under the service's row type. A type never added, such as
        // string, throws when looked up.
        options.AddService<ProductBatchAppService>();
        Assert.Equal(typeof(ProductBatchAppService), options.GetConfig<ProductBatchRow>().ServiceType);
        Assert.Throws<GalralinException>(() => options.GetConfig(typeof(string)));
    }
}

public class DownloadTokenTests : BatchingTestBase
{
    [Fact]
    public async Task A_token_is_refused_when_unknown_of_another_batch_or_of_the_other_kind()
    {
        var id = await CreateAsync();
        var other = await CreateAsync();
        var downloadToken = await DownloadTokenAsync(id);
        // Importing zero rows with the full header still returns an invalid-rows token, which
        // serves here as a token of the other kind.
        var importRowsToken = (await ImportAsync(other, [], header: ["Code", "Name", "Price"])).InvalidRowsToken!;

        // Four refusals follow: a token never issued, a token from another batch, and each kind of
        // token used for the other kind's endpoint. The last call shows the import token is
        // accepted for its own batch and kind.
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() =>
            Batches.GetImportSampleFileAsync(id, new GetImportEntityBatchRowsSampleFileInput { Token = "unknown" }));
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() =>
            Batches.GetRowsAsExcelFileAsync(other, new GetEntityBatchRowsFileInput { Token = downloadToken }));
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() =>
            Batches.GetImportInvalidFileAsync(id, new GetImportEntityBatchRowsFileInput { Token = downloadToken }));
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() =>
            Batches.GetImportSampleFileAsync(other, new GetImportEntityBatchRowsSampleFileInput { Token = importRowsToken }));
        Assert.NotNull(await Batches.GetImportInvalidFileAsync(other, new GetImportEntityBatchRowsFileInput { Token = importRowsToken }));
    }
}

public class FileErrorTests : BatchingTestBase
{
    [Fact]
    public async Task A_missing_column_is_a_validation_error_naming_it()
    {
        var id = await CreateAsync();

        var error = await Assert.ThrowsAsync<GalralinValidationException>(() => ImportAsync(id, ValidRows, header: ["Code", "Name"]));

        // The error is a single one, naming the missing column Price as its member.
        Assert.Equal(["Price"], Assert.Single(error.ValidationErrors).MemberNames);
    }

    [Fact]
    public async Task A_file_that_is_no_spreadsheet_is_an_invalid_file()
    {
        var id = await CreateAsync();
        // The bytes start with "PK" like a zip archive but are no real workbook, so reading them
        // fails as an invalid file.
        var file = new RemoteStreamContent(new MemoryStream("PK not a zip"u8.ToArray()), "rows.xlsx", "application/xlsx");

        await Assert.ThrowsAsync<EntityBatchInvalidFileException>(() =>
            Batches.ImportRowsFromFileAsync(id, new EntityBatchCreateInputWithStream { File = file }));
    }

    [Fact]
    public async Task A_header_only_file_has_no_rows_to_import_and_an_invalid_file_token()
    {
        var id = await CreateAsync();

        var result = await ImportAsync(id, [], GalralinBatchingFileType.Csv);

        // A header-only CSV yields 0 rows and logs "No rows found to import.".
        Assert.Equal(0, result.AllCount);
        Assert.Contains(Logs, x => x.Contains("No rows found to import."));
        // Even with no rows the batch becomes Invalid, and its invalid-file token opens an empty
        // file.
        Assert.Equal(EntityBatchStatus.Invalid, (await Batches.GetStateAsync(id)).Status);
        var file = await Batches.GetImportInvalidFileAsync(id, new GetImportEntityBatchRowsFileInput { Token = result.InvalidRowsToken! });
        Assert.Empty(ReadRows(file));
    }

    [Fact]
    public async Task A_cell_of_the_wrong_type_is_an_error_of_its_row_with_a_labeled_copy()
    {
        var id = await CreateAsync();

        // "cheap" cannot be read as Price, so only row 2 fails and the batch becomes Invalid.
        var result = await ImportAsync(id, [["P-1", "Pen", 1.5], ["P-2", "Ink", "cheap"]]);

        Assert.Equal((2, 1, 1), (result.AllCount, result.SucceededCount, result.FailedCount));
        Assert.Equal(EntityBatchStatus.Invalid, (await Batches.GetStateAsync(id)).Status);
        var labeled = ReadRows(await Batches.GetRowsAsExcelFileAsync(id, new GetEntityBatchRowsFileInput { Token = result.InvalidRowsToken! }));
        // The labeled copy lists every row, with a null Errors cell for the good row and the
        // conversion message for the bad one.
        Assert.Equal([null, "The value 'cheap' is not valid for Price."], labeled.Select(x => x["Errors"]));
    }
}
