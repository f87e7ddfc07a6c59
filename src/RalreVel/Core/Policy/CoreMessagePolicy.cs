/*
 * Declares two message keys as the values of a policy built on AbstractPolicy. GetInstance
 * resolves the policy as a keyed service under its class name and keeps the result in a static
 * field.
 */
using System;
using RalreVel.Core.DependencyInjection.Policy;
using RalreVel.Core.DependencyInjection.Request;
using Microsoft.Extensions.DependencyInjection;

namespace RalreVel.Core.Policy
{
    public class CoreMessagePolicy : AbstractPolicy, IPolicy
    {
        public const string THE_DATA_HAS_BEEN_MODIFIED = "the_data_has_been_modified";
        public const string NO_PERMISSION = "no_permission";
        public CoreMessagePolicy(IContext context) : base(context)
		{
            values = new string[] { THE_DATA_HAS_BEEN_MODIFIED, NO_PERMISSION };
        }

		public static CoreMessagePolicy instance;
        public static CoreMessagePolicy GetInstance(IServiceProvider serviceProvider)
        {
            // Each call overwrites the static instance. It is set to null when no service is
            // registered under the key "CoreMessagePolicy".
            return instance = serviceProvider.GetKeyedService<CoreMessagePolicy>(typeof(CoreMessagePolicy).Name);
        }
    }
}
