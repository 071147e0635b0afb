// Sign-in stand-in: no sign-in service is rebuilt here. The X-User header names a user of appsettings.json
// ("Users"), whose granted permission names travel as claims on the request's principal. No password, no token.
using System.Security.Claims;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.Security.Claims;

namespace Ixtetor.Galralin.Batching.Host;

public class HostUser
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = null!;
    public string? Name { get; set; }
    public string? Surname { get; set; }
    public List<string> Permissions { get; set; } = [];
}

public static class SignInStandIn
{
    /// <summary>Seeds the identity users, then signs each request in as the user its X-User header names.</summary>
    public static async Task UseSignInStandInAsync(this WebApplication app)
    {
        var users = app.Configuration.GetSection("Users").Get<List<HostUser>>() ?? [];
        var userRepository = app.Services.GetRequiredService<IIdentityUserRepository>();
        foreach (var user in users)
        {
            await userRepository.InsertAsync(new IdentityUser(user.Id, user.UserName) { Name = user.Name, Surname = user.Surname });
        }

        var principalAccessor = app.Services.GetRequiredService<ICurrentPrincipalAccessor>();
        app.Use(async (context, next) =>
        {
            var user = users.FirstOrDefault(x => x.UserName == context.Request.Headers["X-User"].ToString());
            if (user == null)
            {
                await next(context);
                return;
            }

            var claims = user.Permissions.Select(x => new Claim(GalralinClaimTypes.Permission, x))
                .Append(new Claim(GalralinClaimTypes.UserId, user.Id.ToString()))
                .Append(new Claim(GalralinClaimTypes.UserName, user.UserName));
            context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "X-User"));
            using (principalAccessor.Change(context.User))
            {
                await next(context);
            }
        });
    }
}
