using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Policy;

namespace RalreVel.Core.DependencyInjection.Form
{
    /// <summary>
    /// Copies scoped services into static fields so code without injection can reach them. Each new
    /// instance overwrites all of these fields; ServiceProvider and Context keep, for the async flow
    /// that made an instance, that instance's values.
    /// </summary>
    public class ApplicationServiceContext
    {
        private static readonly AsyncLocal<IServiceProvider> flowServiceProvider = new AsyncLocal<IServiceProvider>();
        private static IServiceProvider sharedServiceProvider;
        private static readonly AsyncLocal<IContext> flowContext = new AsyncLocal<IContext>();
        private static IContext sharedContext;

        public static IServiceProvider ServiceProvider
        {
            get => flowServiceProvider.Value ?? sharedServiceProvider;
            set => flowServiceProvider.Value = sharedServiceProvider = value;
        }

        public static IContext Context
        {
            get => flowContext.Value ?? sharedContext;
            set => flowContext.Value = sharedContext = value;
        }

        public static ILocaleMessageManager localeMessageManager;

        public static ISecurityMasterManager securityMasterManager;

        public static IConfiguration Configuration;

        public ApplicationServiceContext(IServiceProvider serviceProvider, IContext context, IConfiguration configuration)
        {
            ServiceProvider = serviceProvider;
            Context = context;

            // A missing key keeps the fallback values LoginContext set.
            Context.DefaultVersion = configuration.GetValue<string>("RalreVel:DefaultVersion") ?? Context.DefaultVersion;
            Context.DefaultCopyright = configuration.GetValue<string>("RalreVel:DefaultCopyright") ?? Context.DefaultCopyright;
            Context.DefaultTitle = configuration.GetValue<string>("RalreVel:DefaultTitle") ?? Context.DefaultTitle;
            Configuration = configuration;

            // Null if no manager is registered.
            localeMessageManager = ServiceProvider.GetService<ILocaleMessageManager>();

            securityMasterManager = ServiceProvider.GetService<ISecurityMasterManager>();

        }

    }
}
