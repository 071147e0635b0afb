/*
 * Declares a Mapperly mapper that copies an EntityBatch into the smaller EntityBatchStateDto,
 * either as a new object or into an existing one.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Mapperly;

namespace Ixtetor.Galralin.Batching;

[Mapper]
public partial class EntityBatchToEntityBatchStateDtoMapper : MapperBase<EntityBatch, EntityBatchStateDto>
{
    public override partial EntityBatchStateDto Map(EntityBatch source);

    public override partial void Map(EntityBatch source, EntityBatchStateDto destination);
}
