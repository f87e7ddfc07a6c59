/*
 * Attribute holding a permission name and an optional operation string. The Operate overload
 * stores the value's ToString() text, so every constructor leaves Operate as a plain string or
 * null.
 */
using System;

namespace Microsoft.AspNetCore.Authorization
{
    public class PermissionOperateAttribute : Attribute
    {
        public string Name { get; private set; } = null;
        public string Operate { get; private set; } = null;

        public PermissionOperateAttribute(string name)
        {
            this.Name = name;
        }

        public PermissionOperateAttribute(string name, string operate)
        {
            this.Name = name;
            this.Operate = operate;
        }
        public PermissionOperateAttribute(string name, Operate operate)
        {
            this.Name = name;
            this.Operate = operate.ToString();
        }
    }
}
