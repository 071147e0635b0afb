/*
 * Builds the batching host's service container as the program does, adds a logger that gathers
 * every formatted message into Logs, seeds four identity users and signs the creator in. Tests
 * then call the batch application service through helpers that create a Product batch, import rows
 * written by MiniExcel as Excel or CSV files, and read concurrency stamps and download tokens.
 * Boot runs once from the constructor and may run again inside a test to add registrations. The
 * rebuilt provider replaces the old one, while Logs keeps its earlier entries. Downloaded files
 * are read back into rows keyed by their header.
 */
using System.Security.Claims;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Host;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;

namespace Ixtetor.Galralin.Batching.Tests;

public record TestUser(Guid Id, string UserName, string Name, params string[] Permissions);

/// <summary>Boots the host's module as the program does, signs users in through the ambient principal, and makes files.</summary>
public abstract class BatchingTestBase
{
    /// <summary>
    /// The fields are static, so the ids are drawn once per test run and every test and every
    /// rebuilt provider sees the same four users. Each user holds only the permissions listed after
    /// its name, and the stranger holds none.
    /// </summary>
    protected static readonly TestUser Creator = new(Guid.NewGuid(), "creator", "Cora", "ProductBatchRow.Create", "ProductBatchRow.Cancel");
    protected static readonly TestUser Reviewer = new(Guid.NewGuid(), "reviewer", "Rey", "ProductBatchRow.Accept", "ProductBatchRow.Reject");
    protected static readonly TestUser Approver = new(Guid.NewGuid(), "approver", "Abe", "ProductBatchRow.Approve", "ProductBatchRow.Start");
    protected static readonly TestUser Stranger = new(Guid.NewGuid(), "stranger", "Sam");

    protected static readonly object?[][] ValidRows = [["P-1", "Pen", 1.5], ["P-2", "Ink", 2]];
    /// <summary>
    /// Under the default header, the middle row has an empty Code cell.
    /// </summary>
    protected static readonly object?[][] RowsWithInvalid = [["P-1", "Pen", 1.5], ["", "No code", 1], ["P-3", "Ink", 2]];

    private ServiceProvider? _services;

    protected List<string> Logs { get; } = [];
    /// <summary>
    /// Never null after construction, because the constructor runs Boot.
    /// </summary>
    protected ServiceProvider Services => _services!;
    protected IEntityBatchesAppService Batches => Services.GetRequiredService<IEntityBatchesAppService>();

    protected BatchingTestBase() => Boot();

    /// <summary>Boots the program anew, with the creator signed in.</summary>
    protected ServiceProvider Boot(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddApplication<BatchingHostModule>();
        services.AddSingleton<ILoggerProvider>(new LogCollector(Logs));
        // Runs after the module and the log collector are registered, so a registration added here
        // is the last for its service type and is the one GetRequiredService resolves.
        configure?.Invoke(services);
        _services = services.BuildServiceProvider();
        // The users are inserted through the repository resolved from the new provider, so after a
        // second Boot they exist there too, under the same ids.
        foreach (var user in new[] { Creator, Reviewer, Approver, Stranger })
        {
            _services.GetRequiredService<IIdentityUserRepository>()
                .InsertAsync(new IdentityUser(user.Id, user.UserName) { Name = user.Name, Surname = "Tester" }).GetAwaiter().GetResult();
        }

        SignIn(Creator);
        return _services;
    }

    /// <summary>Signs the user in for the rest of the calling test.</summary>
    protected void SignIn(TestUser user)
    {
        var claims = user.Permissions.Select(x => new Claim(GalralinClaimTypes.Permission, x))
            .Append(new Claim(GalralinClaimTypes.UserId, user.Id.ToString()))
            .Append(new Claim(GalralinClaimTypes.UserName, user.UserName));
        // Nothing here undoes the change, so this principal stays in effect until the next SignIn
        // or Boot.
        Services.GetRequiredService<ICurrentPrincipalAccessor>().Change(new ClaimsPrincipal(new ClaimsIdentity(claims, "Test")));
    }

    protected async Task<Guid> CreateAsync(string name = "Batch")
        => (await Batches.CreateAsync("Product", new EntityBatchCreateInput { Name = name })).Id;

    protected Task<ImportEntityBatchRowsFromFileOutput> ImportAsync(Guid id, object?[][] rows, GalralinBatchingFileType fileType = GalralinBatchingFileType.Excel,
        string[]? header = null)
        => Batches.ImportRowsFromFileAsync(id, new EntityBatchCreateInputWithStream { File = MakeFile(rows, fileType, header), FileType = fileType });

    protected async Task<string> StampAsync(Guid id) => (await Batches.GetStateAsync(id)).ConcurrencyStamp;

    /// <summary>
    /// The update input carries the stamp that the batch's state holds at the moment of this call.
    /// </summary>
    protected async Task<EntityBatchUpdateInput> StampInputAsync(Guid id) => new() { ConcurrencyStamp = await StampAsync(id) };

    protected async Task<string> DownloadTokenAsync(Guid id) => (await Batches.GenerateDownloadTokenAsync(id, new GenerateDownloadTokenInput())).Token;

    protected static IRemoteStreamContent MakeFile(object?[][] rows, GalralinBatchingFileType fileType = GalralinBatchingFileType.Excel, string[]? header = null)
    {
        header ??= ["Code", "Name", "Price"];
        var stream = new MemoryStream();
        var isCsv = fileType == GalralinBatchingFileType.Csv;
        // The header goes in as the first data row and printHeader is off, so the file holds
        // exactly one header line. Each row is zipped with the header, so ["P-1", "Pen", 1.5]
        // becomes Code P-1, Name Pen, Price 1.5. Cells beyond the header's length are dropped, a
        // shorter row leaves its later columns out, and a header that names a column twice makes
        // ToDictionary throw.
        stream.SaveAs(rows.Prepend(header).Select(row => header.Zip(row).ToDictionary(x => x.First, x => x.Second)).ToList(),
            printHeader: false, excelType: isCsv ? ExcelType.CSV : ExcelType.XLSX);
        // Rewinds the stream that SaveAs wrote, so the import reads it from the first byte.
        stream.Position = 0;
        return isCsv ? new RemoteStreamContent(stream, "rows.csv", "text/csv") : new RemoteStreamContent(stream, "rows.xlsx", "application/xlsx");
    }

    /// <summary>The rows of a downloaded file, keyed by its header.</summary>
    protected static List<IDictionary<string, object?>> ReadRows(IRemoteStreamContent content)
        => content.GetStream().Query(useHeaderRow: true, excelType: content.FileName!.EndsWith(".csv") ? ExcelType.CSV : ExcelType.XLSX)
            .Cast<IDictionary<string, object?>>().ToList();

    /// <summary>
    /// One instance serves every category as both provider and logger. It records only the
    /// formatted text, without the level or event id, and an exception reaches it only through what
    /// the formatter makes of it.
    /// </summary>
    private sealed class LogCollector(List<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Messages can be logged from several threads at once, and List does not support
            // concurrent adds.
            lock (logs)
            {
                logs.Add(formatter(state, exception));
            }
        }

        public void Dispose()
        {
        }
    }
}
