/*
 * Generic value and display-name pair with a Selected string. VALUE and DISPLAY_NAME hold the
 * property names through nameof, so renaming a property updates them.
 */
namespace System
{
    public class TableName<T>
    {
        public const string VALUE = nameof(Value);
        public const string DISPLAY_NAME = nameof(DisplayName);
        public TableName()
        {
        }
        public virtual string Selected { get; set; }
        public virtual T Value { get; set; }
        public virtual string DisplayName { get; set; }
    }
}
