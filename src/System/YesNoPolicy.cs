/*
 * Maps the codes "Y" and "N" to localized text through the base class. Static helpers test a value
 * against "Y".
 */
using RalreVel.Core.DependencyInjection.Policy;
using RalreVel.Core.DependencyInjection.Request;
using Microsoft.Extensions.DependencyInjection;

namespace System
{
    public class YesNoPolicy : AbstractPolicy
    {
        public const string YES = "Y";
        public const string NO = "N";

        public static YesNoPolicy instance;

        public YesNoPolicy(IContext context) : base(context)
        {
            // Order YES, then NO decides the order of options built by the base class.
            values = new string[] { YES, NO };
        }

        public static YesNoPolicy GetInstance(IServiceProvider serviceProvider)
        {
            return instance = serviceProvider.GetKeyedService<YesNoPolicy>(typeof(YesNoPolicy).Name);
        }

        public static bool IsYes(string value)
        {
            // Exact, case-sensitive match: "y" and null give false.
            return value == YES;
        }

        public static string IsChecked(string value)
        {
            // Returns the string "checked" for "Y" and null for anything else.
            if (value == YES)
                return "checked";
            else
                return null;
        }
    }
}
