/*
 * Declares AutoMapper maps from batch entities, row statistics and change records to their DTOs.
 * DTO members with no counterpart on the entity are marked ignored, so the entity supplies no
 * value for them.
 */
using AutoMapper;
using Ixtetor.Galralin.AutoMapper;
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching;

public class GalralinBatchingApplicationAutoMapperProfile : Profile
{
    public GalralinBatchingApplicationAutoMapperProfile()
    {
        CreateMap<EntityBatchRowStats, EntityBatchRowStatsDto>();

        CreateMap<EntityBatchChangeRecord, EntityBatchChangeRecordDto>()
            .Ignore(x => x.UserName);

        CreateMap<EntityBatch, EntityBatchDto>()
            .Ignore(x => x.RowTypes)
            .Ignore(x => x.Creator)
            .Ignore(x => x.Reviewer)
            .Ignore(x => x.Approver)
            .Ignore(x => x.EntityDisplayName);

        // The same entity also maps to a smaller state DTO, whose RefreshTimerEnabled member is
        // ignored.
        CreateMap<EntityBatch, EntityBatchStateDto>()
            .Ignore(x => x.RefreshTimerEnabled);
    }
}
