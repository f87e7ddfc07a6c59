/*
 * Declares entity and key registration on a builder of type T, plus a call taking the builder and
 * an assembly name.
 */
using Microsoft.EntityFrameworkCore;

namespace RalreVel.Core.DependencyInjection.EFCore
{
    public interface IMasterRegistEntityType<T>
    {
        void RegistEntity(T builder);
        void RegistKeys(T builder);

        void AddEntityType(T builder, string assemblyName);
    }
}
