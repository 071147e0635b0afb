// Stand-in for the Galralin framework: the ambient principal, user, tenant and correlation id, and small services.
using System.Security.Claims;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Security.Claims;

namespace Ixtetor.Galralin
{
    /// <summary>An ambient value of the async flow; Change sets it until the returned scope is disposed.</summary>
    public class AmbientValue<T>
    {
        private readonly AsyncLocal<T?> _value = new();

        public T? Value => _value.Value;

        public IDisposable Change(T? value)
        {
            var previous = _value.Value;
            _value.Value = value;
            return new DisposeAction(() => _value.Value = previous);
        }
    }

    public sealed class DisposeAction(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

namespace Ixtetor.Galralin.Security.Claims
{
    public static class GalralinClaimTypes
    {
        public const string UserId = ClaimTypes.NameIdentifier;
        public const string UserName = ClaimTypes.Name;
        public const string TenantId = "tenantid";
        public const string Permission = "permission";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }

        IDisposable Change(ClaimsPrincipal principal);
    }

    public class CurrentPrincipalAccessor : AmbientValue<ClaimsPrincipal>, ICurrentPrincipalAccessor
    {
        public ClaimsPrincipal? Principal => Value;
    }

    public interface IGalralinClaimsPrincipalFactory
    {
        Task<ClaimsPrincipal> CreateAsync(ClaimsPrincipal? claims = null);
    }

    /// <summary>Makes a signed-in principal that carries the given claims.</summary>
    public class GalralinClaimsPrincipalFactory : IGalralinClaimsPrincipalFactory
    {
        public Task<ClaimsPrincipal> CreateAsync(ClaimsPrincipal? claims = null)
        {
            var identity = new ClaimsIdentity(claims?.Claims ?? [], "Galralin", GalralinClaimTypes.UserName, ClaimTypes.Role);
            return Task.FromResult(new ClaimsPrincipal(identity));
        }
    }
}

namespace Ixtetor.Galralin.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser
    {
        public Guid? Id => Guid.TryParse(principalAccessor.Principal?.FindFirst(GalralinClaimTypes.UserId)?.Value, out var id) ? id : null;
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
            => currentUser.Id ?? throw new GalralinAuthorizationException("The current user is not signed in.");
    }
}

namespace Ixtetor.Galralin.MultiTenancy
{
    [AttributeUsage(AttributeTargets.Class)]
    public class IgnoreMultiTenancyAttribute : Attribute;

    public interface ICurrentTenant
    {
        Guid? Id { get; }

        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant
    {
        private readonly AmbientValue<Guid?> _id = new();

        public Guid? Id => _id.Value;

        public IDisposable Change(Guid? id) => _id.Change(id);
    }
}

namespace Ixtetor.Galralin.Tracing
{
    public interface ICorrelationIdProvider
    {
        IDisposable Change(string? correlationId);
    }

    public class CorrelationIdProvider : AmbientValue<string>, ICorrelationIdProvider;
}

namespace Ixtetor.Galralin.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator
    {
        public Guid Create() => Guid.CreateVersion7();
    }
}

namespace Ixtetor.Galralin.Threading
{
    public interface ICancellationTokenProvider
    {
        CancellationToken Token { get; }
    }

    /// <summary>Nothing cancels work in this process.</summary>
    public class CancellationTokenProvider : ICancellationTokenProvider
    {
        public CancellationToken Token => CancellationToken.None;
    }
}

namespace Ixtetor.Galralin.Uow
{
    public interface IUnitOfWork : IDisposable
    {
        Task CompleteAsync();
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    /// <summary>The memory stores write at once, so a unit of work has nothing to commit.</summary>
    public class UnitOfWorkManager : IUnitOfWorkManager
    {
        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false) => new UnitOfWork();

        private sealed class UnitOfWork : IUnitOfWork
        {
            public Task CompleteAsync() => Task.CompletedTask;

            public void Dispose()
            {
            }
        }
    }
}
