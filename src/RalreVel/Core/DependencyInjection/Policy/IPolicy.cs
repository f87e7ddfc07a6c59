namespace RalreVel.Core.DependencyInjection.Policy
{
    /// <summary>
    /// 策略标记，PolicyPack 以类名为键注册实现类
    /// </summary>
    public interface IPolicy
    {
    }
}
