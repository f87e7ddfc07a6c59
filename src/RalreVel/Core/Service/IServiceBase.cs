/*
 * Declares keyed find, insert, update and delete, marking the three writes with the UnitOfWork
 * attribute.
 */
using RalreVel.Core.DatabaseAccessor;

namespace RalreVel.Core.Service
{
    public interface IServiceBase<Tdata, Tkey, Tc> : IService
    {
        Tdata FindByKey(Tkey tc);

        [UnitOfWork]
        Tdata Insert(Tdata tdata);

        [UnitOfWork]
        Tdata Update(Tdata tdata);
        [UnitOfWork]
        void Delete(Tkey tkey);
    }
}
