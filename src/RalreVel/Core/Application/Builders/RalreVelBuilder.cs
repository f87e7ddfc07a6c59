/*
 * Discovers pack classes in the application's own referenced assemblies and lets each one add
 * services to a single shared service collection, in an order set by a level attribute. The
 * builder takes the collection and configuration and loads the options straight away. AddPack then
 * passes the builder to every pack, so packs can read those options while they register.
 */
using RalreVel.Core.Application.Options;
using RalreVel.Core.Application.Packs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

using System.Runtime.Loader;

namespace RalreVel.Core.Application.Builders;

public class RalreVelBuilder
{

    public RalreVelBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        // Options are loaded here so that they exist before any pack's AddServices reads them
        // through the builder.
        AddOptions(configuration);
    }

    /// <summary>
    /// 服务集合
    /// </summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// RalreVel模块配置选项
    /// </summary>
    public RalreVelOptions RalreVelOptions { get; private set; }
    /// <summary>
    /// 注册模块
    /// </summary>
    public RalreVelBuilder AddPack()
    {
        var baseType = typeof(RalreVelPack);
        var referenceAssemblies = GetAssemblies();

        // Keeps concrete subclasses of the pack base, ordered by PackLevelAttribute. A type
        // without the attribute has a null level, which sorts before level 0.
        var packTypes = from assembly in referenceAssemblies
                     from type in assembly.DefinedTypes
                     select type.AsType() into type
                     where type != baseType && baseType.IsAssignableFrom(type)
                     where type.IsClass
                     let level = type.GetCustomAttribute<PackLevelAttribute>()?.Level
                     orderby level
                     select type;
        foreach (var implementType in packTypes.ToList())
        {
            // A pack type already in the collection as a RalreVelPack service with this
            // implementation type is skipped, so its services are not added twice.
            var registered = Services.Any(m => m.ServiceType == baseType && m.ImplementationType == implementType);
            if (registered)
                continue;

            var pack = (Activator.CreateInstance(implementType) as RalreVelPack)!;
            pack.AddServices(Services, this);
        }

        return this;
    }

    /// <summary>
    /// 注入配置
    /// </summary>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public RalreVelBuilder AddOptions(IConfiguration configuration)
    {
        RalreVelOptions options = new RalreVelOptions();
        new RalreVelOptionsSetup(configuration).Configure(options);

        RalreVelOptions = options;
        return this;
    }

    public static Assembly[] GetAssemblies()
    {
        var applicationAssembly = Assembly.GetEntryAssembly();

        var reference = new List<string>();
        if (!string.IsNullOrWhiteSpace(applicationAssembly.Location))
        {
            //获得程序集相关性
            var dependencyContext = Microsoft.Extensions.DependencyModel.DependencyContext.Default;
            // Only libraries of type project or reference are kept, so package dependencies never
            // reach the file match below.
            reference = dependencyContext.RuntimeLibraries.Where(u => u.Type == "project" || u.Type == "reference")
                .Select(x => x.Name).ToList();
        }
        string[] filters = new string[] { "mscorlib", "netstandard", "dotnet", "api-ms-win-core", "runtime.", "System", "Microsoft", "Window" };
        var files = Directory.GetFiles(AppContext.BaseDirectory, "*.dll", SearchOption.TopDirectoryOnly).Where(x => reference.Contains(Path.GetFileNameWithoutExtension(x))).ToArray();
        // For example, System.Text.Json.dll is dropped by the System prefix even if it is listed.
        // If the entry assembly's Location is empty, the name list stays empty and no assembly is
        // loaded.
        return files.Where(file => filters.All(token => Path.GetFileName(file)?.StartsWith(token) != true)).Select(Assembly.LoadFrom).ToArray()!;
    }
}
