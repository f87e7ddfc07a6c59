/*
 * Sets up the application's service container and its configuration. Initialize loads the
 * configuration through GetConfiguration and registers it as a singleton. It binds
 * WebAuthnOptions, runs the RalreVelBuilder module packing, registers that builder, and installs
 * global Json.NET defaults. Build then creates the provider and resolves ApplicationServiceContext
 * once before handing the provider back. GetConfiguration reads in two passes: it first finds
 * extra scan directories, then loads every JSON file from them.
 */
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Options;
using RalreVel.Core.DependencyInjection.Form;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Reflection;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceExtensions
    {
        /// <summary>
        /// 初始服務注入
        /// </summary>
        /// <param name="services"></param>
        public static IServiceCollection Initialize(this IServiceCollection services)
        {
            var configuration = GetConfiguration();
            // The configuration is registered before the builder is created, so anything resolved
            // later receives this same IConfiguration instance.
            services.AddSingleton(configuration);
            services.Configure<WebAuthnOptions>(configuration.GetSection("RalreVel:WebAuthn"));
     

            var ralreVel = new RalreVelBuilder(
                services,
                configuration);
            //引入模組
            ralreVel.AddPack();
            services.AddSingleton(ralreVel);
            // These settings apply to every JsonConvert call that passes no settings of its own.
            // DefaultContractResolver keeps property names exactly as declared instead of
            // camel-casing them.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,//序列化時，Null值不處理
                ContractResolver = new DefaultContractResolver(),//取消序列化大駝峰命名
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,//循環引用跳過
                DateFormatString = "yyyy-MM-dd HH:mm:ss" //时间格式
            };
            return services;
        }
        /// <summary>
        /// 引用服務注入
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceProvider Build(this IServiceCollection services)
        {

            var serviceProvider = services.BuildServiceProvider();
            // The returned instance is discarded; this call only has an effect through whatever
            // resolving ApplicationServiceContext does.
            serviceProvider.GetService<ApplicationServiceContext>();

            return serviceProvider;
        }
        /// <summary>
        /// 取得配置
        /// </summary>
        /// <returns></returns>
        public static IConfiguration GetConfiguration()
        {
            var assembly = Assembly.GetEntryAssembly();

            // Files whose names contain the entry module's name are skipped in both passes. For a
            // module named MyApp this excludes MyApp.deps.json and MyApp.runtimeconfig.json.
            var moduleName = Path.GetFileNameWithoutExtension(assembly.ManifestModule.Name);
            var builder = new ConfigurationBuilder();
            string executeDirectory = AppContext.BaseDirectory;
            //鎖定設定檔目錄
            var scanBuilder = new ConfigurationBuilder();
            // The first pass only finds the ConfigurationScanDirectories array. Files are optional
            // and not watched here, because this builder is thrown away.
            foreach (var file in Directory.GetFiles(executeDirectory, "*.json", SearchOption.TopDirectoryOnly).Where(u => !Path.GetFileName(u).Contains(moduleName)))
                scanBuilder.AddJsonFile(file, true, false);
            // Listed directories are resolved relative to the base directory. A missing section
            // yields an empty list, so only the base directory is scanned. Directory.GetFiles
            // throws if a listed directory doesn't exist.
            var configPaths = (scanBuilder.Build().GetSection("ConfigurationScanDirectories").Get<string[]>() ?? Array.Empty<string>())
                .Select(u => Path.Combine(executeDirectory, u));
            var configFiles = new[] { executeDirectory }
                .Concat(configPaths)
                .SelectMany(u => Directory.GetFiles(u, "*.json", SearchOption.TopDirectoryOnly));

            if (configFiles.Any())
            {
                foreach (var file in configFiles)
                {
                    if (Path.GetFileName(file).Contains(moduleName))
                        continue;

                    // The base directory comes first and the scan directories follow, so a later
                    // file overrides keys set by an earlier one. Files are optional and reload
                    // when they change.
                    builder.AddJsonFile(file, true, true);
                }
                return builder.Build();
            }
            else
            {
                return builder.Build();
            }
        }
    }
}
