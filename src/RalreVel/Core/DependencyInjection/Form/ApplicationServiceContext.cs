using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Policy;

namespace RalreVel.Core.DependencyInjection.Form
{
    /// <summary>
    /// Copies scoped services into static fields so code without injection can reach them. Each new
    /// instance overwrites all of these fields.
    /// </summary>
    public class ApplicationServiceContext
    {
        public static IServiceProvider ServiceProvider;

        public static IContext Context;

        public static ILocaleMessageManager localeMessageManager;

        public static ISecurityMasterManager securityMasterManager;

        public static IConfiguration Configuration;

        public ApplicationServiceContext(IServiceProvider serviceProvider, IContext context, IConfiguration configuration)
        {
            ServiceProvider = serviceProvider;
            Context = context;

            // GetValue returns null for a missing key, and that replaces the fallback values
            // LoginContext set.
            Context.DefaultVersion = configuration.GetValue<string>("RalreVel:DefaultVersion");
            Context.DefaultCopyright = configuration.GetValue<string>("RalreVel:DefaultCopyright");
            Context.DefaultTitle = configuration.GetValue<string>("RalreVel:DefaultTitle");
            Configuration = configuration;

            // Null if no manager is registered.
            localeMessageManager = ServiceProvider.GetService<ILocaleMessageManager>();

            securityMasterManager = ServiceProvider.GetService<ISecurityMasterManager>();

        }

    }
}
