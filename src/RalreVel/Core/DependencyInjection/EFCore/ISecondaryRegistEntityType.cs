/*
 * Same members as the master registration interface, declared separately for the secondary side.
 */
using Microsoft.EntityFrameworkCore;

namespace RalreVel.Core.DependencyInjection.EFCore
{
    public interface ISecondaryRegistEntityType<T>
    {
        void RegistEntity(T builder);
        void RegistKeys(T builder);

        void AddEntityType(T builder, string assemblyName);
    }
}
