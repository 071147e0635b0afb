/*
 * Declares a Mapperly mapper that turns EntityBatchRowStats into an EntityBatchRowStatsDto, either
 * by creating a new DTO or by updating a given one.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Mapperly;

namespace Ixtetor.Galralin.Batching;

[Mapper]
public partial class EntityBatchRowStatsToEntityBatchRowStatsDtoMapper : MapperBase<EntityBatchRowStats, EntityBatchRowStatsDto>
{
    public override partial EntityBatchRowStatsDto Map(EntityBatchRowStats source);

    public override partial void Map(EntityBatchRowStats source, EntityBatchRowStatsDto destination);
}
