namespace RalreVel.Core.DependencyInjection.Request
{
    /// <summary>
    /// 请求组件标记，RequestPack 以类名为键并以第一个接口注册实现类
    /// </summary>
    public interface IRequest
    {
    }
}
