using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using RalreVel.Core.DependencyInjection.Request;

namespace RalreVel.Core.DependencyInjection.Request
{
    public class LoginContext : IContext
    {
        /// <summary>
        /// 英语
        /// </summary>
        public const string CULTURE_EN = "en";

        private readonly IConfiguration configuration;

        /// <summary>
        /// Version，Copyright
        /// </summary>
        public string DefaultVersion { get; set; }
        /// <summary>
        ///请求者
        /// </summary>
        public string Requestor { get; set; } 
        /// <summary>
        /// 用户类型(必须设置为M-主账号 SAM-第三方账号,STAFF-租户, TENANT-租户直属账号)
        /// </summary>
        public string UserType { get; set; }

        public DateTime LoginDate { get; set; }
        public string DefaultCopyright { get; set; }

        public string DefaultTitle { get; set; }

        public LoginContext(IConfiguration configuration)
        {
            this.configuration = configuration;
            // Culture comes straight from configuration and stays null when the key is missing;
            // SetCulture can change it later.
            culture = this.configuration["RalreVel:Culture"];
            // The fallback literals apply only when a key is absent; DefaultTitle gets no value
            // here and stays null until something sets it.
            DefaultVersion = this.configuration["RalreVel:DefaultVersion"] ?? "Ver.0.0.0.1";
            Requestor = string.Empty;
            LoginDate = DateTime.Now;
            DefaultCopyright = this.configuration["RalreVel:DefaultCopyright"] ?? "版权所有 © 2025 示例公司";
        }

        public bool Assert(Func<string, bool> action, string permissionName)
        {
            // The result is whatever the delegate returns; a null delegate throws
            // NullReferenceException.
            return action.Invoke(permissionName);
        }

        public bool Assert(Func<string, string, bool> action, string permissionName, string operate)
        {
            return action.Invoke(permissionName, operate);
        }

        public bool Assert(Func<string, Operate, bool> action, string permissionName, Operate operate)
        {
            return action.Invoke(permissionName, operate);
        }

        public bool AssertDependents(Func<string, string, bool>  action, string permissionName, string dependents)
        {
            return action.Invoke(permissionName, dependents);
        }

        public bool AssertDependents(Func<string, string, Operate, bool> action, string permissionName, string dependents, Operate operate)
        {
            return action.Invoke(permissionName, dependents, operate);
        }

        /// <summary>
        /// Culture, token and permission data are plain fields behind getter and setter methods
        /// with no validation; token and permission data start null.
        /// </summary>
        private string culture = null;
        private string token = null;
        private Object permissionInfo = null;

        public string GetCulture()
        {
            return culture;
        }

        public void SetCulture(string culture)
        {
            this.culture = culture;
        }


        public string GetToken()
        {
            return token;
        }

        public void SetToken(string token)
        {
            this.token = token;
        }

        public Object GetPermissionInfo()
        {
            return permissionInfo;
        }

        public void SetPermissionInfo(Object permissionInfo)
        {
            this.permissionInfo = permissionInfo;
        }
    }
}
