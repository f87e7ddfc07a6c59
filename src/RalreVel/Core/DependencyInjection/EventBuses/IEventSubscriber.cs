namespace RalreVel.Core.DependencyInjection.EventBuses
{
    /// <summary>
    /// 事件订阅者标记，EventBusesPack 以第一个接口注册实现类
    /// </summary>
    public interface IEventSubscriber
    {
    }
}
