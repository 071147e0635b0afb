/*
 * Declares a Mapperly mapper that converts an EntityBatchChangeRecord into an
 * EntityBatchChangeRecordDto, either as a new object or by filling an existing one.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Mapperly;

namespace Ixtetor.Galralin.Batching;

[Mapper]
public partial class EntityBatchChangeRecordToEntityBatchChangeRecordDtoMapper : MapperBase<EntityBatchChangeRecord, EntityBatchChangeRecordDto>
{
    public override partial EntityBatchChangeRecordDto Map(EntityBatchChangeRecord source);

    public override partial void Map(EntityBatchChangeRecord source, EntityBatchChangeRecordDto destination);
}
