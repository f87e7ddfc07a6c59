namespace RalreVel.Core.DependencyInjection.Form
{
    /// <summary>
    /// 表单标记，FormPack 以类名为键注册实现类
    /// </summary>
    public interface IForm
    {
    }
}
