/*
 * Builds the batching host and maps its HTTP routes onto IEntityBatchesAppService. A request
 * passes the error handler first, which turns exceptions into status codes and a JSON error body.
 * It then passes the sign-in middleware from UseSignInStandInAsync, and finally the route group's
 * filter. That filter refuses callers who are not signed in unless the route allows anonymous
 * access. The file routes share the local File helper, which turns an IRemoteStreamContent into a
 * file response.
 */
using System.Text.Json.Serialization;
using Ixtetor.Galralin;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Batching;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Host;
using Ixtetor.Galralin.Batching.Shared;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Validation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddApplication<BatchingHostModule>();
// With JsonStringEnumConverter, enums such as EntityBatchStatus are written and read as names, for
// example "Draft" rather than 0.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

// It is registered before the other middleware, so it catches exceptions from the sign-in
// middleware, the endpoint filter and the app services alike.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception ex)
    {
        // An authorization failure gives 401 when no user is signed in and 403 when one is. The
        // group filter's own exception therefore always gives 401, because the filter throws it
        // only for an unauthenticated request.
        context.Response.StatusCode = ex switch
        {
            GalralinAuthorizationException => context.User.Identity?.IsAuthenticated == true ? 403 : 401,
            EntityNotFoundException => 404,
            GalralinValidationException or BusinessException => 400,
            GalralinDbConcurrencyException => 409,
            _ => 500
        };
        // Only validation exceptions carry details. For any other exception, details is null and
        // is written as null, as in {"error":{"message":"...","details":null}}.
        var details = (ex as GalralinValidationException)?.ValidationErrors.Select(x => x.ErrorMessage);
        await context.Response.WriteAsJsonAsync(new { error = new { message = ex.Message, details } });
    }
});
// Awaited because it seeds the configured users before it registers its middleware. That
// middleware sits after the error handler and before the routes.
await app.UseSignInStandInAsync();

// One route per public method of IEntityBatchesAppService; all but the file downloads need a signed-in user.
var api = app.MapGroup("/api/app/entity-batches").DisableAntiforgery().AddEndpointFilter(async (context, next) =>
    context.HttpContext.User.Identity?.IsAuthenticated == true
    || context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() != null
        ? await next(context)
        : throw new GalralinAuthorizationException("The current user is not signed in."));

// [AsParameters] binds LookupRequestDto's properties from the query string, for example
// ?Filter=pen.
api.MapGet("entity-lookup", (IEntityBatchesAppService s, [AsParameters] LookupRequestDto input) => s.GetEntityLookupAsync(input));
// Each query value fills one GetEntityBatchesInput property, and skipCount and maxResultCount
// default to 0 and 10. For example, ?status=Draft&maxResultCount=20 asks for up to 20 Draft
// batches.
api.MapGet("", (IEntityBatchesAppService s, string? filterText, string? entityName, string? name, EntityBatchStatus? status, string? sorting,
        int skipCount = 0, int maxResultCount = 10)
    => s.GetListAsync(new GetEntityBatchesInput
    {
        FilterText = filterText, EntityName = entityName, Name = name, Status = status, Sorting = sorting, SkipCount = skipCount,
        MaxResultCount = maxResultCount
    }));
// entityName comes from the query string and the create input from the JSON body.
api.MapPost("", (IEntityBatchesAppService s, string entityName, EntityBatchCreateInput input) => s.CreateAsync(entityName, input));
// Because of the :guid constraint, a segment that is not a Guid matches no route and gets 404
// without reaching the service.
api.MapGet("{id:guid}", (IEntityBatchesAppService s, Guid id) => s.GetAsync(id));
api.MapPut("{id:guid}", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateDto input) => s.UpdateAsync(id, input));
api.MapGet("{id:guid}/state", (IEntityBatchesAppService s, Guid id) => s.GetStateAsync(id));
api.MapGet("{id:guid}/rows-state", (IEntityBatchesAppService s, Guid id) => s.GetRowsStateAsync(id));
api.MapGet("{id:guid}/change-records", (IEntityBatchesAppService s, Guid id) => s.GetChangeRecordsAsync(id));
api.MapGet("{id:guid}/granted-actions", (IEntityBatchesAppService s, Guid id) => s.GetGrantedActionsAsync(id));
api.MapGet("{id:guid}/dot-graph", (IEntityBatchesAppService s, Guid id) => s.GetDotGraphAsync(id));
// The IFormFile is bound from a multipart form, which minimal APIs bind without an antiforgery
// token only because the group calls DisableAntiforgery. The form file's stream is opened here and
// passed on inside RemoteStreamContent with its name and content type.
api.MapPost("{id:guid}/import-rows-from-file", (IEntityBatchesAppService s, Guid id, IFormFile file, [FromForm] GalralinBatchingFileType fileType)
    => s.ImportRowsFromFileAsync(id, new EntityBatchCreateInputWithStream
    {
        File = new RemoteStreamContent(file.OpenReadStream(), file.FileName, file.ContentType),
        FileType = fileType
    }));
api.MapPost("{id:guid}/parse-rows-from-file", (IEntityBatchesAppService s, Guid id, EntityBatchParseFileInput input) => s.ParseRowsFromFileAsync(id, input));
api.MapPost("{id:guid}/submit", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInput input) => s.SubmitAsync(id, input));
api.MapPost("{id:guid}/clear-data", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInput input) => s.ClearDataAsync(id, input));
api.MapPost("{id:guid}/accept", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInput input) => s.AcceptAsync(id, input));
api.MapPost("{id:guid}/approve", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInput input) => s.ApproveAsync(id, input));
api.MapPost("{id:guid}/start", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInput input) => s.StartAsync(id, input));
api.MapPost("{id:guid}/cancel", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInputWithReason input) => s.CancelAsync(id, input));
api.MapPost("{id:guid}/reject", (IEntityBatchesAppService s, Guid id, EntityBatchUpdateInputWithReason input) => s.RejectAsync(id, input));
api.MapPost("{id:guid}/download-token", (IEntityBatchesAppService s, Guid id, GenerateDownloadTokenInput input) => s.GenerateDownloadTokenAsync(id, input));
api.MapGet("{id:guid}/rows-as-excel-download-token", (IEntityBatchesAppService s, Guid id, [AsParameters] GetEntityBatchRowsAsExcelInput input)
    => s.GetRowsAsExcelDownloadTokenAsync(id, input));
api.MapGet("{id:guid}/uploaded-excel-file-download-token", (IEntityBatchesAppService s, Guid id) => s.GetUploadedExcelFileDownloadTokenAsync(id));
// The five file routes are marked AllowAnonymous, so the group filter lets them through without a
// signed-in user. They take a Token value in the query instead; signed-in routes such as
// download-token return a DownloadTokenResultDto carrying a Token.
api.MapGet("{id:guid}/uploaded-excel-file", (IEntityBatchesAppService s, Guid id, [AsParameters] GetUploadedExcelFileInput input)
    => File(s.GetUploadedExcelFileAsync(id, input))).AllowAnonymous();
// Unlike the other file routes, this input is built from separate query values, so withSample
// defaults to false and fileType to Excel.
api.MapGet("{id:guid}/import-sample-file", (IEntityBatchesAppService s, Guid id, string token, bool withSample = false,
        GalralinBatchingFileType fileType = GalralinBatchingFileType.Excel)
    => File(s.GetImportSampleFileAsync(id, new GetImportEntityBatchRowsSampleFileInput { Token = token, WithSample = withSample, FileType = fileType })))
    .AllowAnonymous();
api.MapGet("{id:guid}/import-invalid-file", (IEntityBatchesAppService s, Guid id, [AsParameters] GetImportEntityBatchRowsFileInput input)
    => File(s.GetImportInvalidFileAsync(id, input))).AllowAnonymous();
api.MapGet("{id:guid}/invalid-parsed-file", (IEntityBatchesAppService s, Guid id, [AsParameters] GetImportEntityBatchRowsFileInput input)
    => File(s.GetInvalidParsedFileAsync(id, input))).AllowAnonymous();
api.MapGet("{id:guid}/rows-as-excel-file", (IEntityBatchesAppService s, Guid id, [AsParameters] GetEntityBatchRowsFileInput input)
    => File(s.GetRowsAsExcelFileAsync(id, input))).AllowAnonymous();

app.Run();

// Awaits the service's content and streams it back with its content type. Passing a file name to
// Results.File makes the response a download under that name.
static async Task<IResult> File(Task<IRemoteStreamContent> content)
{
    var file = await content;
    return Results.File(file.GetStream(), file.ContentType, file.FileName);
}
