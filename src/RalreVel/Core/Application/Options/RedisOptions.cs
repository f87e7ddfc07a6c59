/*
 * Redis settings, made of a connection string and an instance name.
 */
namespace RalreVel.Core.Application.Options;

public class RedisOptions
{
    //连接字符串
    public string Configuration { get; set; }

    public string InstanceName { get; set; }
}
