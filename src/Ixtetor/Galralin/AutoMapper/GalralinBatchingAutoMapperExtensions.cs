/*
 * Profile helpers for batch row types. One call registers the entity-to-output map and the inbound
 * row-DTO-to-entity map. The inbound map skips identity, tenant, batch link, processing status,
 * concurrency, extra-property and audit members, so AutoMapper does not assign them from incoming
 * row data.
 */
namespace Ixtetor.Galralin.AutoMapper;

using AutoMapper;
using Ixtetor.Galralin.Batching.EntityBatches;


public static class GalralinBatchingAutoMapperExtensions
{
    public static IMappingExpression<TRowDto, TEntity> CreateEntityBatchRowMap<TEntity, TOutputDto, TRowDto>(
        this Profile profile
    )
        where TEntity : EntityBatchRow
        where TRowDto : IEntityBatchRowDto
    {
        // Only the inbound map's expression is returned, so callers can configure only that map
        // further.
        profile.CreateMap<TEntity, TOutputDto>();

        return profile
            .CreateMap<TRowDto, TEntity>()
            .IgnoreEntityBatchRowObjectProperties();
    }

    /// <summary>
    /// The EntityBatchRow constraint makes every listed member available; the same expression is
    /// returned for chaining.
    /// </summary>
    public static IMappingExpression<TSource, TDestination> IgnoreEntityBatchRowObjectProperties<TSource, TDestination>(
        this IMappingExpression<TSource, TDestination> mappingExpression)
        where TDestination : EntityBatchRow
    {
        mappingExpression
            .Ignore(x => x.Id)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.EntityBatchId)
            .Ignore(x => x.Status)
            .Ignore(x => x.StatusReason)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.ProcessedTime)
            .Ignore(x => x.ErrorCode)
            .Ignore(x => x.ExceptionData)
            .IgnoreAuditedObjectProperties();

        return mappingExpression;
    }

}
