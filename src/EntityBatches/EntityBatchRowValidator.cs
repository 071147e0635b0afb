/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

class EntityBatchRowValidator
{
    public EntityBatchRowValidator()
    {
    }
}
