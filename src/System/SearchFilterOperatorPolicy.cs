/*
 * Declares the string codes for search filter operators and puts every one of them into values, so
 * the inherited methods can list them with localized names. GetInstance resolves the policy from
 * dependency injection under its type name and keeps the last result in a static field.
 */
using RalreVel.Core.DependencyInjection.Policy;
using RalreVel.Core.DependencyInjection.Request;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace System
{
    public class SearchFilterOperatorPolicy : AbstractPolicy, IPolicy
    {
        /// <summary>
        /// Overwritten by each GetInstance call. Null until then, or if no keyed service is
        /// registered.
        /// </summary>
        public static SearchFilterOperatorPolicy instance;
        /// <summary>
        /// Each code is both a resource key for ComposeMessage and the BindValue put into options;
        /// changing a string breaks lookups of the matching resource entry and of values already
        /// stored.
        /// </summary>
        public const string EQUAL_TO = "equal_to";
        public const string CONTAIN = "contain";
        public const string START_CONTAIN = "start_contain";
        public const string END_CONTAIN = "end_contain";
        public const string CN_CONTAIN = "cn_contain";
        public const string CN_START_CONTAIN = "cn_start_contain";
        public const string CN_END_CONTAIN = "cn_end_contain";
        public const string IN_RANGE = "in_range";
        public const string NOT_IN_RANGE = "not_in_range";
        public const string NUMBER_GREATER_THAN = "number_greater_than";
        public const string NUMBER_GREATER_THAN_OR_EQUAL_TO = "number_greater_than_or_equal_to";
        public const string NUMBER_LESS_THAN = "number_less_than";
        public const string NUMBER_LESS_THAN_OR_EQUAL_TO = "number_less_than_or_equal_to";
        public const string NUMBER_EQUAL_TO = "number_equal_to";
        public const string BETWEEN = "between";
        public const string DATE_BETWEEN = "date_between";
        public const string DATETIME_BETWEEN = "datetime_between";
        public const string DATE_GREATER_THAN = "date_greater_than";
        public const string DATE_GREATER_THAN_OR_EQUAL_TO = "date_greater_than_or_equal_to";
        public const string DATE_LESS_THAN = "date_less_than";
        public const string DATE_LESS_THAN_OR_EQUAL_TO = "date_less_than_or_equal_to";
        public const string DATE_EQUAL_TO = "date_equal_to";
        public const string CN_MULTIPLE = "cn_multiple";
        public const string CN_IN_RANGE = "cn_in_range";
        public const string MULTIPLE = "multiple";
        public const string SINGLE = "single";

        /// <summary>
        /// The base constructor picks the resource from the context culture before values is
        /// assigned here.
        /// </summary>
        public SearchFilterOperatorPolicy(IContext context) : base(context)
        {
            // The order here is the order of entries returned by GetMessages, GetBindOptions,
            // GetSelectOptions and GetComposeMessages.
            values = new string[] {
                 EQUAL_TO,
                 CONTAIN,
                 START_CONTAIN,
                 END_CONTAIN,
                 CN_CONTAIN,
                 CN_START_CONTAIN,
                 CN_END_CONTAIN,
                 IN_RANGE,
                 NOT_IN_RANGE,
                 NUMBER_GREATER_THAN,
                 NUMBER_GREATER_THAN_OR_EQUAL_TO,
                 NUMBER_LESS_THAN,
                 NUMBER_LESS_THAN_OR_EQUAL_TO,
                 NUMBER_EQUAL_TO,
                 BETWEEN,
                 DATE_BETWEEN,
                 DATETIME_BETWEEN,
                 DATE_GREATER_THAN,
                 DATE_GREATER_THAN_OR_EQUAL_TO,
                 DATE_LESS_THAN,
                 DATE_LESS_THAN_OR_EQUAL_TO,
                 DATE_EQUAL_TO,
                 CN_MULTIPLE,
                 CN_IN_RANGE,
                 MULTIPLE,
                 SINGLE
            };
        }

        public static SearchFilterOperatorPolicy GetInstance(IServiceProvider serviceProvider)
        {
            // The key is the string "SearchFilterOperatorPolicy" and must match the key used at
            // registration; GetKeyedService returns null when nothing is registered under it.
            return instance = serviceProvider.GetKeyedService<SearchFilterOperatorPolicy>(typeof(SearchFilterOperatorPolicy).Name);
        }
    }
}
