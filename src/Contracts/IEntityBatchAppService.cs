/*
 * Declares the service contracts of batching. IEntityBatchesAppService is the entry point for
 * every entity type and is addressed by batch id. IEntityBatchAppService is the per-entity-type
 * contract, and its generic form adds GetAsync and GetStateAsync, typed by the row DTOs. The row
 * DTO interfaces let shared code set a row's status reason, and its status text where the row has
 * one, without knowing the entity type.
 */
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.Content;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>The batch actions of one entity type, called by EntityBatchesAppService and the parse job.</summary>
public interface IEntityBatchAppService
{
    Task<ListResultDto<string>> GetGrantedActionsAsync(Guid id);
    Task<string> GetDotGraphAsync(Guid id);
    Task<EntityBatchRowStatsDto> GetRowsStateAsync(Guid id);
    /// <summary>
    /// Takes no entity name, unlike IEntityBatchesAppService.CreateAsync.
    /// </summary>
    Task<CreateEntityBatchOutput> CreateAsync(EntityBatchCreateInput input);
    Task<DownloadTokenResultDto> GenerateDownloadTokenAsync(Guid id, GenerateDownloadTokenInput input);
    Task<DownloadTokenResultDto> GetRowsAsExcelDownloadTokenAsync(Guid id, GetEntityBatchRowsAsExcelInput input);
    /// <summary>
    /// Unlike the IEntityBatchesAppService versions, these three file methods take no batch id,
    /// only the input with its Token.
    /// </summary>
    Task<IRemoteStreamContent> GetImportSampleFileAsync(GetImportEntityBatchRowsSampleFileInput input);
    Task<IRemoteStreamContent> GetImportInvalidFileAsync(GetImportEntityBatchRowsFileInput input);
    Task<IRemoteStreamContent> GetInvalidParsedFileAsync(GetImportEntityBatchRowsFileInput input);
    Task<IRemoteStreamContent> GetRowsAsExcelFileAsync(Guid id, GetEntityBatchRowsFileInput input);
    Task<ImportEntityBatchRowsFromFileOutput> ImportRowsFromFileAsync(Guid id, EntityBatchCreateInputWithStream input);
    Task<ParseEntityBatchRowsFromFileOutput> ParseRowsFromFileAsync(Guid id, EntityBatchParseFileInput input);
    Task<EntityBatchDto> UpdateAsync(Guid id, EntityBatchUpdateDto input);
    Task ClearDataAsync(Guid id, EntityBatchUpdateInput input);
    Task SubmitAsync(Guid id, EntityBatchUpdateInput input);
    Task AcceptAsync(Guid id, EntityBatchUpdateInput input);
    Task ApproveAsync(Guid id, EntityBatchUpdateInput input);
    Task StartAsync(Guid id, EntityBatchUpdateInput input);
    Task CancelAsync(Guid id, EntityBatchUpdateInputWithReason input);
    Task RejectAsync(Guid id, EntityBatchUpdateInputWithReason input);
}

/// <summary>
/// TDto is the row output DTO and TRowDto the row input DTO. Both need a parameterless constructor
/// because of the new() constraint.
/// </summary>
public interface IEntityBatchAppService<TDto, TRowDto> : IEntityBatchAppService
    where TDto : class, IEntityBatchRowOutputDto, new()
    where TRowDto : class, IEntityBatchRowDto, new()
{
    Task<EntityBatchDto> GetAsync(Guid id);
    Task<EntityBatchStateDto> GetStateAsync(Guid id);
}

/// <summary>The batches of every entity type; each batch's actions go to its entity type's app service.</summary>
public interface IEntityBatchesAppService
{
    /// <summary>
    /// Entity lookup, listing, change records and the uploaded-file methods appear only on this
    /// interface, not on the per-entity one.
    /// </summary>
    Task<ListResultDto<Shared.LookupDto<string>>> GetEntityLookupAsync(Shared.LookupRequestDto input);
    Task<PagedResultDto<EntityBatchDto>> GetListAsync(GetEntityBatchesInput input);
    Task<EntityBatchDto> GetAsync(Guid id);
    Task<EntityBatchStateDto> GetStateAsync(Guid id);
    Task<ListResultDto<EntityBatchChangeRecordDto>> GetChangeRecordsAsync(Guid id);
    /// <summary>
    /// entityName chooses the entity type of the new batch; the host's POST route takes it from the
    /// query string.
    /// </summary>
    Task<CreateEntityBatchOutput> CreateAsync(string entityName, EntityBatchCreateInput input);
    Task<ListResultDto<string>> GetGrantedActionsAsync(Guid id);
    Task<string> GetDotGraphAsync(Guid id);
    Task<EntityBatchRowStatsDto> GetRowsStateAsync(Guid id);
    Task<DownloadTokenResultDto> GenerateDownloadTokenAsync(Guid id, GenerateDownloadTokenInput input);
    Task<DownloadTokenResultDto> GetRowsAsExcelDownloadTokenAsync(Guid id, GetEntityBatchRowsAsExcelInput input);
    Task<DownloadTokenResultDto> GetUploadedExcelFileDownloadTokenAsync(Guid id);
    Task<IRemoteStreamContent> GetUploadedExcelFileAsync(Guid id, GetUploadedExcelFileInput input);
    Task<IRemoteStreamContent> GetImportSampleFileAsync(Guid id, GetImportEntityBatchRowsSampleFileInput input);
    Task<IRemoteStreamContent> GetImportInvalidFileAsync(Guid id, GetImportEntityBatchRowsFileInput input);
    Task<IRemoteStreamContent> GetInvalidParsedFileAsync(Guid id, GetImportEntityBatchRowsFileInput input);
    Task<IRemoteStreamContent> GetRowsAsExcelFileAsync(Guid id, GetEntityBatchRowsFileInput input);
    Task<ImportEntityBatchRowsFromFileOutput> ImportRowsFromFileAsync(Guid id, EntityBatchCreateInputWithStream input);
    Task<ParseEntityBatchRowsFromFileOutput> ParseRowsFromFileAsync(Guid id, EntityBatchParseFileInput input);
    Task<EntityBatchDto> UpdateAsync(Guid id, EntityBatchUpdateDto input);
    Task ClearDataAsync(Guid id, EntityBatchUpdateInput input);
    Task SubmitAsync(Guid id, EntityBatchUpdateInput input);
    Task AcceptAsync(Guid id, EntityBatchUpdateInput input);
    Task ApproveAsync(Guid id, EntityBatchUpdateInput input);
    Task StartAsync(Guid id, EntityBatchUpdateInput input);
    Task CancelAsync(Guid id, EntityBatchUpdateInputWithReason input);
    Task RejectAsync(Guid id, EntityBatchUpdateInputWithReason input);
}

/// <summary>An imported row, as read from a file.</summary>
public interface IEntityBatchRowDto;

/// <summary>A row as it is shown or exported.</summary>
public interface IEntityBatchRowOutputDto
{
    /// <summary>
    /// Settable, so WithStatusReason can fill it on any output DTO.
    /// </summary>
    string? StatusReason { get; set; }
}

public interface IEntityBatchRowWithStatusDto
{
    /// <summary>
    /// A string rather than EntityBatchRowStatus, so it holds whatever status text the caller
    /// passes.
    /// </summary>
    string Status { get; set; }
}

public static class EntityBatchRowOutputDtoExtensions
{
    /// <summary>Sets the status reason and, where the row has a status, the status text.</summary>
    public static void WithStatusReason(this IEntityBatchRowOutputDto dto, string statusReason, string status)
    {
        // Example: WithStatusReason("Price is too low", "Invalid") on a ProductBatchRowDto sets
        // both properties, because that type implements both interfaces. On a DTO that implements
        // only IEntityBatchRowOutputDto, the status argument is dropped.
        dto.StatusReason = statusReason;
        if (dto is IEntityBatchRowWithStatusDto statusDto)
        {
            statusDto.Status = status;
        }
    }
}
