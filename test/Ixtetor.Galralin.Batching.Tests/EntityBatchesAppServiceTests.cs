/*
 * Drives the entity batch application service through the shared Batches client the way a user
 * would. It covers creating, listing and updating batches, importing Excel and CSV rows,
 * downloading files by token, and moving batches through the status workflow. Most tests create a
 * fresh draft, import the valid or the mixed row set, and then read the outcome back through the
 * state, row, change-record and file endpoints. SignIn switches the calling user partway through a
 * test, so each later action is checked against whoever signed in last. Two tests call Boot first,
 * to add event handlers or to change import options, before anything else runs.
 */
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Host;
using Ixtetor.Galralin.Batching.Shared;
using Ixtetor.Galralin.EventBus.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Batching.Tests;

/// <summary>One test a job, through IEntityBatchesAppService.</summary>
public class EntityBatchesAppServiceTests : BatchingTestBase
{
    [Fact]
    public async Task Entity_lookup_lists_the_types_that_match_the_filter()
    {
        var found = await Batches.GetEntityLookupAsync(new LookupRequestDto { Filter = "Prod" });
        var none = await Batches.GetEntityLookupAsync(new LookupRequestDto { Filter = "Order" });

        // The lookup item's Id is the entity name. "Prod" matches exactly one type, "Product", and
        // "Order" matches none.
        Assert.Equal("Product", Assert.Single(found.Items).Id);
        Assert.Empty(none.Items);
    }

    [Fact]
    public async Task Create_makes_a_draft_for_a_granted_user_only()
    {
        var id = await CreateAsync("May");

        var batch = await Batches.GetAsync(id);
        // A new batch starts as a Draft bound to the Product entity, and it keeps the name given
        // at creation.
        Assert.Equal(("May", EntityBatchStatus.Draft, "Product"), (batch.Name, batch.Status, batch.EntityName));
        SignIn(Stranger);
        // Stranger lacks the create grant, so creating a batch as Stranger raises an authorization
        // exception rather than a business error.
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() => CreateAsync());
    }

    [Fact]
    public async Task List_filters_sorts_and_pages()
    {
        foreach (var name in new[] { "Alpha", "Beta", "Gamma" })
        {
            await CreateAsync(name);
        }

        // With three batches sorted "Name desc" the order is Gamma, Beta, Alpha. The first page of
        // 2 holds Gamma and Beta, TotalCount still counts all 3, and skipping 2 leaves only Alpha.
        var page = await Batches.GetListAsync(new GetEntityBatchesInput { Sorting = "Name desc", MaxResultCount = 2 });
        var next = await Batches.GetListAsync(new GetEntityBatchesInput { Sorting = "Name desc", MaxResultCount = 2, SkipCount = 2 });
        // "ALP" finds "Alpha" although the case differs. Name "et" matches Beta, but every batch
        // is still a Draft, so the Parsed status filter leaves nothing. The filters therefore
        // combine.
        var filtered = await Batches.GetListAsync(new GetEntityBatchesInput { FilterText = "ALP", EntityName = "Product", Status = EntityBatchStatus.Draft });
        var byName = await Batches.GetListAsync(new GetEntityBatchesInput { Name = "et", Status = EntityBatchStatus.Parsed });

        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["Gamma", "Beta"], page.Items.Select(x => x.Name));
        Assert.Equal("Alpha", Assert.Single(next.Items).Name);
        Assert.Equal("Alpha", Assert.Single(filtered.Items).Name);
        Assert.Equal(0, byName.TotalCount);
    }

    [Fact]
    public async Task Update_changes_the_batch_with_its_concurrency_stamp_only()
    {
        var id = await CreateAsync();
        var stamp = await StampAsync(id);
        var schedule = new DateTime(2027, 1, 2);

        // The update must carry the stamp read just before it.
        var batch = await Batches.UpdateAsync(id, new EntityBatchUpdateDto { Name = "New", Description = "Desc", ScheduleTime = schedule, ConcurrencyStamp = stamp });

        Assert.Equal(("New", "Desc", schedule), (batch.Name, batch.Description, batch.ScheduleTime));
        // The first update replaced the stored stamp, so sending the old stamp again fails with a
        // concurrency exception.
        await Assert.ThrowsAsync<GalralinDbConcurrencyException>(() =>
            Batches.UpdateAsync(id, new EntityBatchUpdateDto { Name = "Stale", ConcurrencyStamp = stamp }));
    }

    [Theory]
    [InlineData(GalralinBatchingFileType.Excel)]
    [InlineData(GalralinBatchingFileType.Csv)]
    public async Task Import_of_valid_rows_stores_them_and_parses_the_batch(GalralinBatchingFileType fileType)
    {
        var id = await CreateAsync();

        var result = await ImportAsync(id, ValidRows, fileType);

        // A null InvalidRowsToken marks an import in which no row failed.
        Assert.Equal((2, 2, 0, null), (result.AllCount, result.SucceededCount, result.FailedCount, result.InvalidRowsToken));
        var batch = await Batches.GetAsync(id);
        // The stamp returned by the import equals the stored batch's stamp, so a caller can chain
        // the next action without rereading the batch.
        Assert.Equal((EntityBatchStatus.Parsed, 2, result.ConcurrencyStamp), (batch.Status, batch.RowCount, batch.ConcurrencyStamp));
        var rows = await Services.GetRequiredService<IEntityBatchRowRepository<ProductBatchRow>>().GetRowsAsync(id);
        // The rows are stored in file order, with Price parsed to decimal: 1.5 and 2.
        Assert.Equal([("P-1", "Pen", 1.5m), ("P-2", "Ink", 2m)], rows.Select(x => (x.Code, x.Name, x.Price)));
    }

    [Fact]
    public async Task Import_with_an_invalid_row_leaves_the_batch_invalid_with_a_token_for_the_invalid_rows()
    {
        var id = await CreateAsync();

        var result = await ImportAsync(id, RowsWithInvalid);

        // Of the 3 rows, 1 fails validation. One failure is enough to set the whole batch to
        // Invalid instead of Parsed.
        Assert.Equal((3, 2, 1), (result.AllCount, result.SucceededCount, result.FailedCount));
        Assert.Equal(EntityBatchStatus.Invalid, (await Batches.GetStateAsync(id)).Status);
        // The invalid-rows token opens a file that holds only the failed row, labeled with its
        // status and the validation message.
        var file = await Batches.GetRowsAsExcelFileAsync(id, new GetEntityBatchRowsFileInput { Token = result.InvalidRowsToken! });
        var row = Assert.Single(ReadRows(file));
        Assert.Equal(("No code", "Failed", "The Code field is required."), (row["Name"], row["Status"], row["StatusReason"]));
    }

    [Fact]
    public async Task Parse_again_on_an_invalid_batch_gives_the_same_counts()
    {
        var id = await CreateAsync();
        await ImportAsync(id, RowsWithInvalid);

        // This parses the stored upload again with default input, without sending a new file.
        var result = await Batches.ParseRowsFromFileAsync(id, new EntityBatchParseFileInput());

        Assert.Equal((3, 2, 1), (result.AllCount, result.SucceededCount, result.FailedCount));
        Assert.NotNull(result.DownloadToken);
        var last = (await Batches.GetChangeRecordsAsync(id)).Items[^1];
        // The CompleteParse record goes from Invalid to Invalid, since the status does not change
        // when the counts are the same.
        Assert.Equal(("CompleteParse", EntityBatchStatus.Invalid, EntityBatchStatus.Invalid), (last.Action, last.FromStatus, last.ToStatus));
    }

    [Fact]
    public async Task Row_statistics_count_the_stored_rows()
    {
        var id = await CreateAsync();
        await ImportAsync(id, ValidRows);

        var stats = await Batches.GetRowsStateAsync(id);

        // Right after a clean import both stored rows are Pending and none is invalid.
        Assert.Equal((2, 2, 0), (stats.TotalCount, stats.PendingCount, stats.InvalidCount));
    }

    [Fact]
    public async Task Template_and_sample_files_hold_the_header_and_the_sample_rows()
    {
        var id = await CreateAsync("May");

        // A fresh download token is fetched for each of the three file requests.
        var template = await Batches.GetImportSampleFileAsync(id, new GetImportEntityBatchRowsSampleFileInput { Token = await DownloadTokenAsync(id) });
        var sample = await Batches.GetImportSampleFileAsync(id, new GetImportEntityBatchRowsSampleFileInput { Token = await DownloadTokenAsync(id), WithSample = true });
        var csv = await Batches.GetImportSampleFileAsync(id, new GetImportEntityBatchRowsSampleFileInput
        {
            Token = await DownloadTokenAsync(id), WithSample = true, FileType = GalralinBatchingFileType.Csv
        });

        // The file name is built as entity name, batch name and "Import": "Product", "May",
        // "Import.xlsx".
        Assert.Equal("Product-May-Import.xlsx", template.FileName);
        // MiniExcel reads without a header row here, so the single row returned is the header
        // itself. The template therefore holds only the column names.
        Assert.Equal(["Code", "Name", "Price"], MiniExcelLibs.MiniExcel.Query(template.GetStream()).Cast<IDictionary<string, object?>>().Single().Values);
        Assert.Equal(["P-001", "P-002"], ReadRows(sample).Select(x => x["Code"]));
        // The CSV sample is named "ImportSample" and carries the same 2 sample rows as the Excel
        // sample.
        Assert.Equal(("Product-May-ImportSample.csv", 2), (csv.FileName, ReadRows(csv).Count));
    }

    [Fact]
    public async Task Rows_export_as_all_failed_and_invalid_rows()
    {
        var parsed = await CreateAsync();
        await ImportAsync(parsed, ValidRows);
        var invalid = await CreateAsync();
        await ImportAsync(invalid, RowsWithInvalid);

        // Asks for a token for the chosen row set and then downloads that set with it.
        async Task<List<IDictionary<string, object?>>> Export(Guid id, EntityBatchRowsAsExcelType rowsType)
        {
            var token = await Batches.GetRowsAsExcelDownloadTokenAsync(id, new GetEntityBatchRowsAsExcelInput { RowsType = rowsType });
            return ReadRows(await Batches.GetRowsAsExcelFileAsync(id, new GetEntityBatchRowsFileInput { Token = token.Token }));
        }

        var all = await Export(parsed, EntityBatchRowsAsExcelType.AllRows);
        Assert.Equal([("P-1", "Pending"), ("P-2", "Pending")], all.Select(x => (x["Code"], x["Status"])));
        // A Parsed batch has no failed rows, so the FailedRows export is empty rather than
        // refused.
        Assert.Empty(await Export(parsed, EntityBatchRowsAsExcelType.FailedRows));
        Assert.Equal("The Code field is required.", Assert.Single(await Export(invalid, EntityBatchRowsAsExcelType.InvalidRows))["StatusReason"]);
        // Requesting InvalidRows for a batch that parsed cleanly is refused with an authorization
        // exception.
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() => Export(parsed, EntityBatchRowsAsExcelType.InvalidRows));
    }

    [Fact]
    public async Task Uploaded_file_downloads_with_a_token_of_its_own_batch_only()
    {
        var id = await CreateAsync();
        await ImportAsync(id, ValidRows, GalralinBatchingFileType.Csv);
        var other = await CreateAsync();

        var token = await Batches.GetUploadedExcelFileDownloadTokenAsync(id);
        var file = await Batches.GetUploadedExcelFileAsync(id, new GetUploadedExcelFileInput { Token = token.Token });

        // The uploaded CSV comes back under the name it was uploaded with, and its first data row
        // is intact.
        Assert.Equal("rows.csv", file.FileName);
        Assert.Equal("P-1", ReadRows(file)[0]["Code"]);
        // The token is bound to the batch it was issued for, so presenting it for another batch is
        // refused.
        await Assert.ThrowsAsync<GalralinAuthorizationException>(() =>
            Batches.GetUploadedExcelFileAsync(other, new GetUploadedExcelFileInput { Token = token.Token }));
    }

    [Fact]
    public async Task Workflow_reaches_pending_with_the_users_names()
    {
        var id = await CreateAsync();
        await ImportAsync(id, ValidRows);

        // The creator submits, Reviewer accepts and Approver approves. Each step reads the latest
        // stamp, because every action changes it.
        await Batches.SubmitAsync(id, await StampInputAsync(id));
        SignIn(Reviewer);
        await Batches.AcceptAsync(id, await StampInputAsync(id));
        SignIn(Approver);
        await Batches.ApproveAsync(id, await StampInputAsync(id));
        // The refresh timer stays off through approval and turns on only once Start moves the
        // batch to Pending.
        Assert.False((await Batches.GetStateAsync(id)).RefreshTimerEnabled);
        await Batches.StartAsync(id, await StampInputAsync(id));

        var state = await Batches.GetStateAsync(id);
        Assert.Equal((EntityBatchStatus.Pending, true), (state.Status, state.RefreshTimerEnabled));
        var batch = await Batches.GetAsync(id);
        // Creator, Reviewer and Approver are reported by display name, unlike the change records,
        // which hold login names.
        Assert.Equal(("Cora Tester", "Rey Tester", "Abe Tester"), (batch.Creator, batch.Reviewer, batch.Approver));
        Assert.Equal("Product", batch.EntityDisplayName);
        Assert.Equal(["Product"], batch.RowTypes!);
    }

    [Fact]
    public async Task Reject_and_cancel_complete_a_batch_and_clear_data_returns_it_to_draft()
    {
        var rejected = await CreateAsync();
        await ImportAsync(rejected, ValidRows);
        // Submit succeeds here with an empty input that carries no stamp.
        await Batches.SubmitAsync(rejected, new EntityBatchUpdateInput());
        var cancelled = await CreateAsync();
        var cleared = await CreateAsync();
        await ImportAsync(cleared, ValidRows);

        // Cancel works on a draft that has no rows. ClearData works on a Parsed batch. Reject is
        // done by Reviewer on the submitted batch.
        await Batches.CancelAsync(cancelled, new EntityBatchUpdateInputWithReason { Reason = "Not needed" });
        await Batches.ClearDataAsync(cleared, await StampInputAsync(cleared));
        SignIn(Reviewer);
        await Batches.RejectAsync(rejected, new EntityBatchUpdateInputWithReason { Reason = "Wrong prices" });

        // Rejected and Cancelled both count as completed.
        Assert.Equal((EntityBatchStatus.Rejected, true), ((await Batches.GetStateAsync(rejected)).Status, (await Batches.GetStateAsync(rejected)).IsCompleted));
        Assert.Equal((EntityBatchStatus.Cancelled, true), ((await Batches.GetStateAsync(cancelled)).Status, (await Batches.GetStateAsync(cancelled)).IsCompleted));
        Assert.Equal("Wrong prices", (await Batches.GetChangeRecordsAsync(rejected)).Items[^1].Reason);
        var batch = await Batches.GetAsync(cleared);
        // ClearData returns the batch to Draft, drops the file name and removes every stored row.
        Assert.Equal((EntityBatchStatus.Draft, null, 0), (batch.Status, batch.FileName, batch.RowCount));
        Assert.Equal(0, (await Batches.GetRowsStateAsync(cleared)).TotalCount);
    }

    [Fact]
    public async Task An_action_is_refused_when_not_permitted_in_the_status_or_not_granted()
    {
        var id = await CreateAsync();

        // A draft with no rows may not be submitted, and the BusinessException message names the
        // refused action.
        var notPermitted = await Assert.ThrowsAsync<BusinessException>(() => Batches.SubmitAsync(id, new EntityBatchUpdateInput()));
        Assert.Contains("Submit", notPermitted.Message);
        SignIn(Stranger);
        // Stranger gets an authorization exception for every action, even Submit, which the Draft
        // status would refuse anyway. The missing grant is therefore reported ahead of the status
        // rule.
        foreach (var action in new Func<Task>[]
                 {
                     () => Batches.SubmitAsync(id, new EntityBatchUpdateInput()), () => Batches.ClearDataAsync(id, new EntityBatchUpdateInput()),
                     () => Batches.AcceptAsync(id, new EntityBatchUpdateInput()), () => Batches.ApproveAsync(id, new EntityBatchUpdateInput()),
                     () => Batches.StartAsync(id, new EntityBatchUpdateInput()), () => Batches.CancelAsync(id, new EntityBatchUpdateInputWithReason()),
                     () => Batches.RejectAsync(id, new EntityBatchUpdateInputWithReason()),
                     () => Batches.ImportRowsFromFileAsync(id, new EntityBatchCreateInputWithStream { File = MakeFile(ValidRows) }),
                 })
        {
            await Assert.ThrowsAsync<GalralinAuthorizationException>(action);
        }
    }

    [Fact]
    public async Task Granted_actions_and_the_dot_graph_follow_the_status()
    {
        var id = await CreateAsync();

        var actions = await Batches.GetGrantedActionsAsync(id);
        var graph = await Batches.GetDotGraphAsync(id);

        // In Draft the creator is granted exactly Import, Update and Cancel, in that order.
        Assert.Equal(["Import", "Update", "Cancel"], actions.Items);
        Assert.StartsWith("digraph", graph);
        // The DOT graph labels each edge with the action that moves between the two statuses.
        Assert.Contains("\"Submitted\" -> \"Accepted\" [style=\"solid\", label=\"Accept\"]", graph);
    }

    [Fact]
    public async Task Change_records_name_the_users_oldest_first()
    {
        var id = await CreateAsync();
        await ImportAsync(id, ValidRows);
        await Batches.SubmitAsync(id, await StampInputAsync(id));
        SignIn(Reviewer);
        await Batches.AcceptAsync(id, await StampInputAsync(id));

        var records = (await Batches.GetChangeRecordsAsync(id)).Items;

        // A single import adds three records (Import, Parse and CompleteParse), and the records
        // are listed oldest first.
        Assert.Equal(["Import", "Parse", "CompleteParse", "Submit", "Accept"], records.Select(x => x.Action));
        // The records hold login names such as "creator", not display names.
        Assert.Equal(["creator", "creator", "creator", "creator", "reviewer"], records.Select(x => x.UserName));
        Assert.Equal((EntityBatchStatus.Submitted, EntityBatchStatus.Accepted), (records[^1].FromStatus, records[^1].ToStatus));
    }

    [Fact]
    public async Task Background_parse_job_publishes_the_parsed_or_the_failed_event()
    {
        // One collector is registered as a singleton for both event types, so a single instance
        // collects both lists.
        var events = new EventCollector();
        Boot(services =>
        {
            services.AddSingleton<IDistributedEventHandler<EntityBatchFileParsedEto>>(events);
            services.AddSingleton<IDistributedEventHandler<EntityBatchFileParseFailedEto>>(events);
        });
        var invalid = await CreateAsync();
        await ImportAsync(invalid, RowsWithInvalid);
        var missingColumn = await CreateAsync();
        // Without a Price column the import throws, but the batch itself remains, so a parse job
        // can still be queued for it.
        await Assert.ThrowsAsync<Validation.GalralinValidationException>(() => ImportAsync(missingColumn, ValidRows, header: ["Code", "Name"]));
        var jobs = Services.GetRequiredService<IBackgroundJobManager>();

        foreach (var id in new[] { invalid, missingColumn })
        {
            await jobs.EnqueueAsync(new EntityBatchParseFileJobArgs
            {
                Id = id, EntityName = "Product", FileName = "rows.xlsx", FileToken = "token", UserId = Creator.Id, UserName = Creator.UserName
            });
        }

        // The assertions run right after enqueueing, which relies on both jobs having run by then.
        // The invalid batch yields a parsed event with counts 3, 2, 1, because invalid rows do not
        // fail the parse.
        var parsed = Assert.Single(events.Parsed);
        Assert.Equal((invalid, 3, 2, 1), (parsed.Id, parsed.Result.AllCount, parsed.Result.SucceededCount, parsed.Result.FailedCount));
        var failed = Assert.Single(events.Failed);
        Assert.Equal(missingColumn, failed.Id);
        Assert.Contains("The column Price is missing.", failed.ErrorMessage);
    }

    [Fact]
    public async Task A_configured_import_execution_mode_keeps_the_rows_in_file_order()
    {
        // ChunkedParallel with a chunk size of 2 splits 7 rows into chunks of 2, 2, 2 and 1.
        Boot(services => services.Configure<EntityBatchAppOptions>(options => options.GetConfig<ProductBatchRow>().ImportExecution =
            new EntityBatchImportExecutionOptions { Mode = EntityBatchImportExecutionMode.ChunkedParallel, ChunkSize = 2 }));
        var rows = Enumerable.Range(1, 7).Select(i => new object?[] { $"P-{i}", "Pen", i }).ToArray();
        var id = await CreateAsync();

        var result = await ImportAsync(id, rows);

        Assert.Equal((7, 7), (result.AllCount, result.SucceededCount));
        var stored = await Services.GetRequiredService<IEntityBatchRowRepository<ProductBatchRow>>().GetRowsAsync(id);
        // Even when processed in chunks, the codes are stored in file order, P-1 through P-7.
        Assert.Equal(rows.Select(x => x[0]), stored.Select(x => x.Code));
    }

    /// <summary>
    /// Keeps every received event in a list so the test can assert on the events once the jobs have
    /// run.
    /// </summary>
    private sealed class EventCollector : IDistributedEventHandler<EntityBatchFileParsedEto>, IDistributedEventHandler<EntityBatchFileParseFailedEto>
    {
        public List<EntityBatchFileParsedEto> Parsed { get; } = [];
        public List<EntityBatchFileParseFailedEto> Failed { get; } = [];

        public Task HandleEventAsync(EntityBatchFileParsedEto eventData)
        {
            Parsed.Add(eventData);
            return Task.CompletedTask;
        }

        public Task HandleEventAsync(EntityBatchFileParseFailedEto eventData)
        {
            Failed.Add(eventData);
            return Task.CompletedTask;
        }
    }
}
