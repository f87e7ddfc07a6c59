/*
 * Holds the IServiceCollection given at construction and exposes it through Services.
 */
using Microsoft.Extensions.DependencyInjection;


namespace RalreVel.Core.DatabaseAccessor;

public class WebService
{
    public WebService(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }
}
