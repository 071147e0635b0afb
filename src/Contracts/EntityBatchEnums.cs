/*
 * Enumerations of the file formats, the batch and row statuses, and the row selections for
 * downloads. The batch statuses follow the workflow configured in EntityBatchManager, where
 * Cancelled and Rejected are end states that permit no further action.
 */
namespace Ixtetor.Galralin.Batching
{
    public enum GalralinBatchingFileType
    {
        Excel = 0,
        Csv = 1
    }
}

namespace Ixtetor.Galralin.Batching.EntityBatches
{
    public enum EntityBatchStatus
    {
        Draft = 0,
        Imported = 1,
        Parsing = 2,
        Parsed = 3,
        Invalid = 4,
        Submitted = 5,
        Accepted = 6,
        Approved = 7,
        Pending = 8,
        Cancelled = 9,
        Rejected = 10
    }

    public enum EntityBatchRowStatus
    {
        Pending = 0,
        Invalid = 1
    }

    public enum EntityBatchRowsAsExcelType
    {
        AllRows = 0,
        FailedRows = 1,
        InvalidRows = 2
    }
}
