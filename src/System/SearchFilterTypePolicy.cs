/*
 * Declares the search filter field types as codes and lists some of them in values, so the
 * inherited methods can give them localized names. Resolved from dependency injection by type
 * name, as the operator policy is.
 */
using RalreVel.Core.DependencyInjection.Policy;
using RalreVel.Core.DependencyInjection.Request;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace System
{
    public class SearchFilterTypePolicy : AbstractPolicy, IPolicy
    {
        /// <summary>
        /// Holds the last result of GetInstance; null until that runs or when no keyed service is
        /// registered.
        /// </summary>
        public static SearchFilterTypePolicy instance;
        public const string TEXT = "Text";
        public const string TEXT_CONTAIN = "TextContain";
        public const string NUMBER = "Number";
        public const string DATE = "Date";
        public const string DATETIME = "DateTime";
        public const string MULTIPLE_SELECTION = "MultipleSelection";
        public const string SINGLE_SELECTION = "SingleSelection";
        public const string SEARCH_SINGLE_SELECTION = "SearchSingleSelection";
        public const string MENU_SINGLE_SELECTION = "MenuSingleSelection";
        public const string CHECKBOX = "Checkbox";
        public const string CHECKBOX_GROUP = "CheckboxGroup";
        public const string RADIO_GROUP = "RadioGroup";


        public SearchFilterTypePolicy(IContext context) : base(context)
        {
            // Only the first seven constants are listed, so the list methods leave out
            // SearchSingleSelection, MenuSingleSelection, Checkbox, CheckboxGroup and RadioGroup.
            // ComposeMessage still works for those when called directly.
            values = new string[] {
                 TEXT, //文字
                 TEXT_CONTAIN, //內含類似文字
                 NUMBER, //數值
                 DATE, //日期
                 DATETIME,
                 MULTIPLE_SELECTION, //多選
                 SINGLE_SELECTION,
            };
        }

        public static SearchFilterTypePolicy GetInstance(IServiceProvider serviceProvider)
        {
            // Key "SearchFilterTypePolicy" must match the key used at registration.
            return instance = serviceProvider.GetKeyedService<SearchFilterTypePolicy>(typeof(SearchFilterTypePolicy).Name);
        }
    }
}
