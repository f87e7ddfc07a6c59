// Stand-in for the AddFido2 registration of Fido2.AspNet, which the package registry does not
// serve. It hands the work to the served Fido2 package: the configuration action runs on a
// Fido2Configuration, which is registered, and IFido2 is the Fido2 built from it.
using Fido2NetLib;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class Fido2ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the configured Fido2Configuration and a scoped IFido2 over it.
        /// </summary>
        public static IServiceCollection AddFido2(this IServiceCollection services, Action<Fido2Configuration> setupAction)
        {
            var configuration = new Fido2Configuration();
            setupAction(configuration);
            services.AddSingleton(configuration);
            services.AddScoped<IFido2>(provider => new Fido2(provider.GetRequiredService<Fido2Configuration>()));
            return services;
        }
    }
}
