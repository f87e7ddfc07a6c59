using RalreVel.Core.DependencyInjection.Form;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using QuotedList = System.QuotedString;

namespace RalreVel.Core.Service
{
    public class SearchCriteria
    {
        public SearchCriteria(IServiceProvider serviceProvider)
        {

            Add(KEY_FILTER_OPERATOR, SearchFilterOperatorPolicy.GetInstance(serviceProvider).GetBindOptions());
            Add(KEY_FILTER_TYPE, SearchFilterTypePolicy.GetInstance(serviceProvider).GetBindOptions());
        }

        public SearchCriteria(IServiceProvider serviceProvider, Selection[] selections)
        {
            Selections = selections;
            Add(KEY_FILTER_OPERATOR, SearchFilterOperatorPolicy.GetInstance(serviceProvider).GetBindOptions());
            Add(KEY_FILTER_TYPE, SearchFilterTypePolicy.GetInstance(serviceProvider).GetBindOptions());
        }
        public const String KEY_FILTER_COLUMN = "filter_column";
        public const String KEY_FILTER_OPERATOR = "filter_operator";
        public const String KEY_FILTER_TYPE = "filter_type";
        public Selection[] Selections { get; set; }

        public void Add(String key, BindOption[] bindOptions)
        {
            if (bindOptions == null || bindOptions.Length == 0) return;
            List<Selection> selections = new List<Selection>();
            if (Selections != null)
            {
                selections.AddRange(Selections);
            }
            selections.Add(new Selection() { Key = key, BindOptions = bindOptions });
            Selections = selections.ToArray();
        }

    }

    public class Selection
    {
        public Selection()
        {

        }
        public Selection(String key, BindOption[] bindOptions)
        {
            Key = key;
            BindOptions = bindOptions;
        }

        public String Key { get; set; }
        public BindOption[] BindOptions { get; set; }
    }


    public class BindOption
    {
        public BindOption()
        {

        }
        public BindOption(String value, String name, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
        }
        public BindOption(String value, String name, String type, String opt, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt, String defaultValue, String defaultValue1, String[] defaultValues, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            Value1 = defaultValue1;
            Value = defaultValue;
            Values = defaultValues;
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt, String defaultValue, String defaultValue1, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            Value1 = defaultValue1;
            Value = defaultValue;
            SelectOptions = selectOptions;
        }
        public BindOption(String value, String name, String type, String opt, String[] defaultValues, SelectOption[] selectOptions)
        {
            BindValue = value;
            DisplayName = name;
            Type = type;
            Operator = opt;
            Values = new String[] { };
            Values = defaultValues;
            SelectOptions = selectOptions;
        }
        /// <summary>
        /// DisplayName
        /// </summary>
        public String DisplayName { get; set; }

        public String BindValue { get; set; }

        public String Type { get; set; }

        public String Operator { get; set; }

        public String[] Values { get; set; }

        public String Value { get; set; }

        public String Value1 { get; set; }

        public SelectOption[] SelectOptions { get; set; }
    }
    public class SelectOption
    {
        public String DisplayName { get; set; }
        public String BindValue { get; set; }
    }


}
