// Stand-in for the Galralin framework: entities, extra properties, auditing, memory repositories and identity users.
using System.Linq.Expressions;
using System.Text.Json;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Users;

namespace Ixtetor.Galralin.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; set; } = default!;

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }

        protected CreationAuditedEntity()
        {
        }

        protected CreationAuditedEntity(TKey id) : base(id)
        {
        }
    }

    public abstract class AuditedAggregateRoot<TKey> : CreationAuditedEntity<TKey>, IHasExtraProperties
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = [];

        protected AuditedAggregateRoot()
        {
        }

        protected AuditedAggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Ixtetor.Galralin.Data
{
    public class ExtraPropertyDictionary : Dictionary<string, object?>;

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        /// <summary>Moves each extra property that names a public writable property into that property.</summary>
        public static void SetExtraPropertiesToRegularProperties(this IHasExtraProperties source)
        {
            foreach (var property in source.GetType().GetProperties().Where(x => x.SetMethod?.IsPublic == true))
            {
                if (source.ExtraProperties.Remove(property.Name, out var value))
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(source, value switch
                    {
                        null => null,
                        JsonElement json => json.Deserialize(property.PropertyType),
                        _ => type.IsEnum ? Enum.Parse(type, value.ToString()!) : Convert.ChangeType(value, type)
                    });
                }
            }
        }
    }
}

namespace Ixtetor.Galralin.ObjectExtending
{
    public static class HasExtraPropertiesObjectExtendingExtensions
    {
        public static void MapExtraPropertiesTo<TSource, TDestination>(this TSource source, TDestination destination)
            where TSource : IHasExtraProperties
            where TDestination : IHasExtraProperties
        {
            foreach (var property in source.ExtraProperties)
            {
                destination.ExtraProperties[property.Key] = property.Value;
            }
        }
    }
}

namespace Ixtetor.Galralin.Auditing
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuditedAttribute : Attribute;

    public class AuditLogInfo
    {
        public string? BrowserInfo { get; set; }
    }

    public interface IAuditLogScope
    {
        AuditLogInfo Log { get; }
    }

    public interface IAuditingManager
    {
        IAuditLogScope? Current { get; }
    }

    /// <summary>Audit logs are not recorded in this stand-in, so no audit scope is ever open.</summary>
    public class AuditingManager : IAuditingManager
    {
        public IAuditLogScope? Current => null;
    }

    public interface IAuditPropertySetter
    {
        void SetCreationProperties(object targetObject);

        void SetModificationProperties(object targetObject);
    }

    public class AuditPropertySetter(ICurrentUser currentUser) : IAuditPropertySetter
    {
        public void SetCreationProperties(object targetObject)
        {
            if (targetObject is CreationAuditedEntity<Guid> entity)
            {
                entity.CreationTime = entity.CreationTime == default ? DateTime.Now : entity.CreationTime;
                entity.CreatorId ??= currentUser.Id;
            }
        }

        public void SetModificationProperties(object targetObject)
        {
            if (targetObject is AuditedAggregateRoot<Guid> entity)
            {
                entity.LastModificationTime = DateTime.Now;
                entity.LastModifierId = currentUser.Id;
            }
        }
    }
}

namespace Ixtetor.Galralin.Domain.Repositories
{
    public interface IRepository;

    public interface IRepository<TEntity, TKey> : IRepository where TEntity : Entity<TKey>
    {
        Task<TEntity> GetAsync(TKey id);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> InsertAsync(TEntity entity);

        Task InsertManyAsync(IEnumerable<TEntity> entities);

        Task<TEntity> UpdateAsync(TEntity entity);

        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public static class RepositoryExtensions
    {
        /// <summary>The memory repositories track no changes (every write is explicit), so there is nothing to switch off.</summary>
        public static IDisposable DisableTracking(this IRepository repository) => new DisposeAction(() => { });
    }

    /// <summary>
    /// Keeps the entities in memory for the life of the process. Insert and update renew the concurrency
    /// stamp and set the audit properties.
    /// </summary>
    public class MemoryRepository<TEntity, TKey>(IAuditPropertySetter auditPropertySetter) : IRepository<TEntity, TKey>
        where TEntity : Entity<TKey>
        where TKey : notnull
    {
        private readonly OrderedDictionary<TKey, TEntity> _entities = new();

        /// <summary>A snapshot of the entities, in the order of their insertion.</summary>
        protected IQueryable<TEntity> GetQueryable()
        {
            lock (_entities)
            {
                return _entities.Values.ToList().AsQueryable();
            }
        }

        public Task<TEntity> GetAsync(TKey id)
        {
            lock (_entities)
            {
                return Task.FromResult(_entities.TryGetValue(id, out var entity) ? entity : throw new EntityNotFoundException(typeof(TEntity), id));
            }
        }

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate)
            => Task.FromResult(GetQueryable().Where(predicate).ToList());

        public Task<TEntity> InsertAsync(TEntity entity)
        {
            auditPropertySetter.SetCreationProperties(entity);
            RenewConcurrencyStamp(entity);
            lock (_entities)
            {
                if (!_entities.TryAdd(entity.Id, entity))
                {
                    throw new GalralinException($"An entity of type {typeof(TEntity).Name} with id {entity.Id} already exists.");
                }
            }

            return Task.FromResult(entity);
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities)
        {
            foreach (var entity in entities)
            {
                await InsertAsync(entity).ConfigureAwait(false);
            }
        }

        public Task<TEntity> UpdateAsync(TEntity entity)
        {
            lock (_entities)
            {
                if (!_entities.ContainsKey(entity.Id))
                {
                    throw new EntityNotFoundException(typeof(TEntity), entity.Id);
                }

                auditPropertySetter.SetModificationProperties(entity);
                RenewConcurrencyStamp(entity);
                _entities[entity.Id] = entity;
            }

            return Task.FromResult(entity);
        }

        public Task DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            lock (_entities)
            {
                foreach (var entity in GetQueryable().Where(predicate).ToList())
                {
                    _entities.Remove(entity.Id);
                }
            }

            return Task.CompletedTask;
        }

        private static void RenewConcurrencyStamp(TEntity entity)
        {
            if (entity is AuditedAggregateRoot<TKey> aggregateRoot)
            {
                aggregateRoot.ConcurrencyStamp = Guid.NewGuid().ToString("N");
            }
        }
    }
}

namespace Ixtetor.Galralin.Identity
{
    public class IdentityUser(Guid id, string userName) : Entity<Guid>(id)
    {
        public string? UserName { get; set; } = userName;
        public string? Name { get; set; }
        public string? Surname { get; set; }
    }

    public interface IIdentityUserRepository : Domain.Repositories.IRepository<IdentityUser, Guid>
    {
        Task<List<IdentityUser>> GetListByIdsAsync(IEnumerable<Guid> ids);
    }

    public class MemoryIdentityUserRepository(IAuditPropertySetter auditPropertySetter)
        : Domain.Repositories.MemoryRepository<IdentityUser, Guid>(auditPropertySetter), IIdentityUserRepository
    {
        public Task<List<IdentityUser>> GetListByIdsAsync(IEnumerable<Guid> ids)
            => GetListAsync(x => ids.Contains(x.Id));
    }
}
