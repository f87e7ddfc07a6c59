namespace RalreVel.Core.Service
{
    /// <summary>
    /// 服务标记，ServicePack 以第一个接口注册实现类
    /// </summary>
    public interface IService
    {
    }
}
