namespace RalreVel.Core.Application.Options;

/// <summary>
/// 邮件发送配置选项
/// </summary>
public class MailSenderOptions
{
    /// <summary>
    /// 获取或设置 主机地址
    /// </summary>
    public string Host { get; set; }

    /// <summary>
    /// 获取或设置 端口
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// 获取或设置 是否启用 SSL
    /// </summary>
    public bool EnableSsl { get; set; }

    /// <summary>
    /// 发件人显示名称
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    /// 获取或设置 用户名
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// 获取或设置 口令密码
    /// </summary>
    public string Password { get; set; }
}
