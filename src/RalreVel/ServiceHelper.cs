/*
 * Static access to the provider held by ApplicationServiceContext.ServiceProvider, so it only
 * works after that property is set. GetService and GetInterfaceService return the default value
 * when nothing is registered. The keyed variants throw instead.
 */
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.DependencyInjection.Form;
namespace RalreVel
{
    public class ServiceHelper
    {
        public static R GetService<R>()
        {
            return ApplicationServiceContext.ServiceProvider.GetService<R>();
        }
        /// <summary>
        /// 取得介面型態服務
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <returns></returns>
        public static R GetInterfaceService<R>()
        {
            return ApplicationServiceContext.ServiceProvider.GetService<R>();
        }
        /// <summary>
        /// 取得實作型態服務
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <returns></returns>
        public static R GetTypeService<R>()
        {
            // The key is the type's simple name, so R = FooService looks up key "FooService".
            return ApplicationServiceContext.ServiceProvider.GetRequiredKeyedService<R>(typeof(R).Name);
        }
        /// <summary>
        /// 取得基礎型態服務
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <returns></returns>
        public static R GetBaseTypeService<R>(string name)
        {
            return ApplicationServiceContext.ServiceProvider.GetRequiredKeyedService<R>(name);
        }
        /// <summary>
        /// 取得以scope 方式取得基礎型態服務
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <returns></returns>
        public static R GetBaseTypeScopeService<R>(string name)
        {
            // Resolving from a fresh scope gives scoped services an instance separate from other
            // scopes.
            IServiceScope scope = ApplicationServiceContext.ServiceProvider.CreateScope();
            return scope.ServiceProvider.GetRequiredKeyedService<R>(name);
        }

    }
}
