// Stand-in for the platform's database library VNDBUtils: condition lists evaluated against the records
// of the JSON data file instead of SQL. Only the members the product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MqCenCore;
using Newtonsoft.Json;

namespace VNDBUtils
{
    public class ConditionExpression
    {
        public string Field { get; set; }
        public string Op { get; set; } = "=";
        public object Value { get; set; }
        public ConditionExpressionCollection Group { get; set; }
    }

    /// <summary>Conditions joined with AND; a group appended with parentheses must match as a whole.</summary>
    public class ConditionExpressionCollection
    {
        public List<ConditionExpression> Items { get; set; } = new List<ConditionExpression>();

        public void AndEquals(DtsField field, object value) => Items.Add(new ConditionExpression { Field = field.ID, Op = "=", Value = Plain(value) });
        public void AndGTE(DtsField field, object value) => Items.Add(new ConditionExpression { Field = field.ID, Op = ">=", Value = Plain(value) });
        public void AppendWithParentheses(ConditionExpressionCollection group) => Items.Add(new ConditionExpression { Group = group });
        public ConditionExpressionCollection Clone() => JsonConvert.DeserializeObject<ConditionExpressionCollection>(JsonConvert.SerializeObject(this));

        public bool Matches(DtsRecord rec) =>
            Items.All(c => c.Group != null ? c.Group.Matches(rec) : Test(rec.GetFieldValue(c.Field), c.Value, c.Op));

        private static object Plain(object value) => value is Enum ? value.ToString() : value;

        private static bool Test(object actual, object expected, string op)
        {
            int c;
            if (expected is DateTime d)
            {
                DateTime a;
                c = actual is DateTime ad ? ad.CompareTo(d) : DateTime.TryParse(Convert.ToString(actual), out a) ? a.CompareTo(d) : -1;
            }
            else if (expected is int || expected is long)
            {
                long a;
                c = long.TryParse(Convert.ToString(actual), out a) ? a.CompareTo(Convert.ToInt64(expected)) : -1;
            }
            else
            {
                c = string.Compare(Convert.ToString(actual) ?? "", Convert.ToString(expected) ?? "", true);
            }
            return op == ">=" ? c >= 0 : c == 0;
        }
    }

    /// <summary>LIKE conditions (% any text, _ one character, case-insensitive) joined with AND.</summary>
    public class SQLStatementBuilder
    {
        private readonly List<Func<DtsRecord, bool>> _conditions = new List<Func<DtsRecord, bool>>();

        public void AddLikeCondition(DtsField field, string pattern, bool not)
        {
            Regex like = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            _conditions.Add(rec => like.IsMatch(Convert.ToString(rec.GetFieldValue(field.ID)) ?? "") != not);
        }

        public bool Matches(DtsRecord rec) => _conditions.All(c => c(rec));
    }
}
