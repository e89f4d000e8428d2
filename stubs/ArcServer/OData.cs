/*
 * Stand-in for the Arc and TM1 servers: the OData pieces of a TM1 request. Segments splits a
 * resource path such as Dimensions('a/b')/Hierarchies('x') into names and keys, reading quotes
 * doubled inside keys. QueryNode reads $select, $expand, $filter, $top and $skip, nested as the
 * library sends them, and Shape turns an entity (an Ent of values and navigation functions) into
 * the JSON the query asks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ArcServerStub
{
    public class Segment
    {
        public string Name;
        /// <summary>
        /// The key inside ('...'), or the raw text inside (...) for a function call such as
        /// Edges(ParentName='a',ComponentName='b'); null without parentheses.
        /// </summary>
        public string Key;

        public static List<Segment> Parse(string path)
        {
            return SplitTop(path, '/').Where(x => x.Length > 0).Select(ParseOne).ToList();
        }

        private static Segment ParseOne(string text)
        {
            var open = text.IndexOf('(');
            if (open < 0 || !text.EndsWith(")")) return new Segment { Name = text };
            var inner = text.Substring(open + 1, text.Length - open - 2);
            if (inner.Length >= 2 && inner[0] == '\'' && inner[inner.Length - 1] == '\'')
            {
                inner = Unquote(inner);
            }
            return new Segment { Name = text.Substring(0, open), Key = inner };
        }

        /// <summary>
        /// A quote inside the literal must be doubled, as TM1 requires; a lone one is refused.
        /// </summary>
        public static string Unquote(string quoted)
        {
            var inner = quoted.Substring(1, quoted.Length - 2);
            if (inner.Replace("''", "").Contains("'")) throw new StubException(400, "Syntax error in the literal " + quoted, "278");
            return inner.Replace("''", "'");
        }

        /// <summary>
        /// The quoted value of name='value' inside a function call's parentheses.
        /// </summary>
        public string Argument(string name)
        {
            foreach (var part in SplitTop(Key, ','))
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim() == name) return Unquote(part.Substring(eq + 1).Trim());
            }
            return null;
        }

        // Splits on the separator outside quotes and parentheses.
        public static List<string> SplitTop(string text, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            var inQuote = false;
            var depth = 0;
            foreach (var c in text)
            {
                if (c == '\'') inQuote = !inQuote;
                if (!inQuote && c == '(') depth++;
                if (!inQuote && c == ')') depth--;
                if (c == separator && !inQuote && depth == 0)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(c);
            }
            parts.Add(current.ToString());
            return parts;
        }
    }

    /// <summary>
    /// An entity: scalar values, and navigation properties as functions that give an Ent, a list
    /// of them or null. Names ignore case.
    /// </summary>
    public class Ent : Dictionary<string, object>
    {
        public Ent() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    public class QueryNode
    {
        public HashSet<string> Select;
        public Dictionary<string, QueryNode> Expand = new Dictionary<string, QueryNode>(StringComparer.OrdinalIgnoreCase);
        public string Filter;
        public int? Top;
        public int? Skip;

        public static QueryNode FromQuery(IDictionary<string, string> query)
        {
            var node = new QueryNode();
            foreach (var option in query)
            {
                node.Apply(option.Key, option.Value);
            }
            return node;
        }

        // Reads the options inside an $expand item's parentheses: $select=a,b;$expand=c(...)
        private static QueryNode FromOptions(string options)
        {
            var node = new QueryNode();
            foreach (var option in Segment.SplitTop(options, ';'))
            {
                var eq = option.IndexOf('=');
                if (eq > 0) node.Apply(option.Substring(0, eq).Trim(), option.Substring(eq + 1));
            }
            return node;
        }

        private void Apply(string name, string value)
        {
            switch (name)
            {
                case "$select":
                    Select = new HashSet<string>(value.Split(',').Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
                    break;
                case "$expand":
                    foreach (var item in Segment.SplitTop(value, ','))
                    {
                        var open = item.IndexOf('(');
                        var path = (open < 0 ? item : item.Substring(0, open)).Trim();
                        var child = open < 0 ? new QueryNode() : FromOptions(item.Substring(open + 1, item.LastIndexOf(')') - open - 1));
                        AddPath(path.Split('/').Where(x => !x.StartsWith("tm1.")).ToArray(), child);
                    }
                    break;
                case "$filter":
                    Filter = value;
                    break;
                case "$top":
                    Top = int.Parse(value);
                    break;
                case "$skip":
                    Skip = int.Parse(value);
                    break;
            }
        }

        // A path such as Rows/Subset expands each step; the options belong to the last one.
        private void AddPath(string[] path, QueryNode last)
        {
            var node = this;
            for (var i = 0; i < path.Length; i++)
            {
                QueryNode next;
                if (i == path.Length - 1)
                {
                    if (node.Expand.TryGetValue(path[i], out next)) next.Merge(last);
                    else node.Expand[path[i]] = last;
                }
                else if (!node.Expand.TryGetValue(path[i], out next))
                {
                    next = new QueryNode();
                    node.Expand[path[i]] = next;
                }
                node = next;
            }
        }

        private void Merge(QueryNode other)
        {
            if (other.Select != null) Select = other.Select;
            foreach (var child in other.Expand) Expand[child.Key] = child.Value;
            Filter = other.Filter ?? Filter;
            Top = other.Top ?? Top;
            Skip = other.Skip ?? Skip;
        }

        public bool Selects(string name)
        {
            return Select == null || Select.Contains("*") || Select.Contains(name) || name.StartsWith("@");
        }

        /// <summary>
        /// The JSON of an Ent or a list of them, as this node selects, expands and filters it.
        /// </summary>
        public JToken Shape(object value)
        {
            var list = value as IEnumerable<Ent>;
            if (list != null)
            {
                IEnumerable<Ent> items = list;
                if (Filter != null) items = items.Where(x => FilterExpression.Matches(Filter, x));
                if (Skip != null) items = items.Skip(Skip.Value);
                if (Top != null) items = items.Take(Top.Value);
                return new JArray(items.Select(Shape));
            }

            var ent = value as Ent;
            if (ent == null)
            {
                return JValue.CreateNull();
            }

            var result = new JObject();
            foreach (var property in ent)
            {
                var navigation = property.Value as Func<object>;
                QueryNode child;
                if (navigation != null)
                {
                    if (Expand.TryGetValue(property.Key, out child)) result[property.Key] = child.Shape(navigation());
                    else if (Select != null && Select.Contains(property.Key)) result[property.Key] = new QueryNode().Shape(navigation());
                }
                else if (Selects(property.Key))
                {
                    result[property.Key] = property.Value == null ? JValue.CreateNull() : JToken.FromObject(property.Value);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// The $filter forms the library sends: "Prop eq value", "endswith(Prop,'x')" and
    /// "Prop/any(d:d/Name eq 'x')", joined with "and".
    /// </summary>
    public static class FilterExpression
    {
        // Attribute types compared by number, as in "Type eq 2" for aliases.
        private static readonly Dictionary<string, string> AttributeTypeCodes = new Dictionary<string, string> { ["Numeric"] = "1", ["Alias"] = "2", ["String"] = "3" };

        public static bool Matches(string filter, Ent ent)
        {
            foreach (var clause in SplitAnd(filter))
            {
                if (!Clause(clause.Trim(), ent)) return false;
            }
            return true;
        }

        private static IEnumerable<string> SplitAnd(string filter)
        {
            var parts = new List<string>();
            var depth = 0;
            var inQuote = false;
            var start = 0;
            for (var i = 0; i < filter.Length; i++)
            {
                var c = filter[i];
                if (c == '\'') inQuote = !inQuote;
                if (!inQuote && c == '(') depth++;
                if (!inQuote && c == ')') depth--;
                if (!inQuote && depth == 0 && string.Compare(filter, i, " and ", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    parts.Add(filter.Substring(start, i - start));
                    start = i + 5;
                }
            }
            parts.Add(filter.Substring(start));
            return parts;
        }

        private static bool Clause(string clause, Ent ent)
        {
            if (clause.StartsWith("endswith(", StringComparison.OrdinalIgnoreCase))
            {
                var args = Segment.SplitTop(clause.Substring(9, clause.Length - 10), ',');
                return Text(ent, args[0].Trim()).EndsWith(Segment.Unquote(args[1].Trim()), StringComparison.OrdinalIgnoreCase);
            }

            var any = clause.IndexOf("/any(", StringComparison.OrdinalIgnoreCase);
            if (any > 0)
            {
                var inner = clause.Substring(any + 5, clause.LastIndexOf(')') - any - 5);
                var colon = inner.IndexOf(':');
                var variable = inner.Substring(0, colon).Trim() + "/";
                var condition = inner.Substring(colon + 1).Replace(variable, "");
                var navigation = ent[clause.Substring(0, any)] as Func<object>;
                return ((IEnumerable<Ent>)navigation()).Any(x => Matches(condition, x));
            }

            var eq = clause.IndexOf(" eq ", StringComparison.OrdinalIgnoreCase);
            var left = Text(ent, clause.Substring(0, eq).Trim());
            var right = clause.Substring(eq + 4).Trim();
            if (right.StartsWith("'")) return Names.Equal(left, Segment.Unquote(right));
            string code;
            return left == right || (AttributeTypeCodes.TryGetValue(left, out code) && code == right);
        }

        private static string Text(Ent ent, string name)
        {
            object value;
            return ent.TryGetValue(name, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
        }
    }
}
