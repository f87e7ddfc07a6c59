namespace RalreVel.Core.DependencyInjection.Form
{
    /// <summary>
    /// 用户控件标记，FormPack 以类名为键注册实现类
    /// </summary>
    public interface IUserControl
    {
    }
}
