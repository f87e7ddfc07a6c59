/*
 * Declares a context carrying display defaults, requestor, user type and login time. The token,
 * culture and an untyped permission object sit behind get and set method pairs. The Assert
 * overloads take a caller-supplied predicate and a permission name, optionally with an operation
 * as a string or as the Operate enum.
 */
using System;

namespace RalreVel.Core.DependencyInjection.Request
{
    public interface IContext
    {
        string DefaultVersion { get; set; }
        string Requestor { get; set; }
        string UserType { get; set; }
        DateTime LoginDate { get; set; }
        string DefaultCopyright { get; set; }
        string DefaultTitle { get; set; }
        void SetPermissionInfo(object permissionInfo);
        object GetPermissionInfo();
        void SetToken(string token);
        string GetToken();
        string GetCulture();
        void SetCulture(string culture);
        /// <summary>
        /// The Func is supplied by the caller, so the permission check logic lives outside this
        /// interface.
        /// </summary>
        bool Assert(Func<string, bool> action, string permissionName);
        bool Assert(Func<string, string, bool> action, string permissionName, string operate);
        /// <summary>
        /// This Operate is this library's own enum, declared in the Microsoft.AspNetCore.Authorization
        /// namespace, not an ASP.NET Core type.
        /// </summary>
        bool Assert(Func<string, Microsoft.AspNetCore.Authorization.Operate, bool> action, string permissionName, Microsoft.AspNetCore.Authorization.Operate operate);
        /// <summary>
        /// Adds a dependents string to the predicate's inputs next to the permission name.
        /// </summary>
        bool AssertDependents(Func<string, string, bool> action, string permissionName, string dependents);
        bool AssertDependents(Func<string, string, Microsoft.AspNetCore.Authorization.Operate, bool> action, string permissionName, string dependents, Microsoft.AspNetCore.Authorization.Operate operate);
    }
}
