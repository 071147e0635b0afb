/*
 * Declares a Mapperly mapper from an EntityBatch to an EntityBatchDto, with one overload that
 * creates the DTO and one that fills it.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Mapperly;
using Ixtetor.Galralin.ObjectExtending;

namespace Ixtetor.Galralin.Batching;

[Mapper]
public partial class EntityBatchToEntityBatchDtoMapper : MapperBase<EntityBatch, EntityBatchDto>
{
    public override partial EntityBatchDto Map(EntityBatch source);

    public override partial void Map(EntityBatch source, EntityBatchDto destination);
}
