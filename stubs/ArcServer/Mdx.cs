/*
 * Stand-in for the Arc and TM1 servers: a plain MDX reader. It reads
 * SELECT set ON 0 [, set ON 1] FROM [cube] [WHERE (tuple)] and set expressions on their own.
 * Sets are explicit members ([dim].[hier].[elem] or [dim].[elem]), tuples, {...} lists,
 * [dim].[hier].Members, [..].[elem].Children and TM1SUBSETALL([dim].[hier]). Anything else is
 * answered with a TM1-style error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArcServerStub
{
    public class MemberRef
    {
        public HierarchyModel Hierarchy;
        public ElementModel Element;

        public string UniqueName => "[" + Hierarchy.Dimension.Name + "].[" + Hierarchy.Name + "].[" + Element.Name + "]";
    }

    public class MdxQuery
    {
        public CubeModel Cube;
        public List<List<List<MemberRef>>> Axes = new List<List<List<MemberRef>>>();
        public List<MemberRef> Where = new List<MemberRef>();

        /// <summary>
        /// The cube coordinates of every cell, the first axis running fastest.
        /// </summary>
        public List<ElementModel[]> CellCoordinates()
        {
            var counts = Axes.Select(x => x.Count).ToList();
            var total = counts.Aggregate(1, (a, b) => a * b);
            var cells = new List<ElementModel[]>(total);
            for (var ordinal = 0; ordinal < total; ordinal++)
            {
                var coordinates = Cube.DimensionModels.Select(x => x.Default).ToArray();
                Place(coordinates, Where);
                var rest = ordinal;
                for (var axis = 0; axis < Axes.Count; axis++)
                {
                    Place(coordinates, Axes[axis][rest % counts[axis]]);
                    rest /= counts[axis];
                }
                cells.Add(coordinates);
            }
            return cells;
        }

        private void Place(ElementModel[] coordinates, List<MemberRef> members)
        {
            foreach (var member in members)
            {
                var index = Cube.DimensionModels.IndexOf(member.Hierarchy.Dimension);
                if (index < 0)
                {
                    throw new StubException(400, "Dimension '" + member.Hierarchy.Dimension.Name + "' is not in cube '" + Cube.Name + "'", "278");
                }
                coordinates[index] = member.Element;
            }
        }
    }

    public class MdxReader
    {
        private readonly InstanceModel _instance;
        private readonly List<string> _tokens;
        private int _position;

        private MdxReader(InstanceModel instance, string mdx)
        {
            _instance = instance;
            _tokens = Tokenize(mdx);
        }

        public static MdxQuery Query(InstanceModel instance, string mdx)
        {
            var reader = new MdxReader(instance, mdx);
            var query = new MdxQuery();
            reader.Expect("SELECT");
            do
            {
                // NON EMPTY is read and then dropped, so empty tuples stay on the axis. In MDX,
                // NON EMPTY removes them.
                if (reader.TakeWord("NON")) reader.Expect("EMPTY");
                query.Axes.Add(reader.Set());
                reader.Expect("ON");
                // The axis name or number after ON is read and ignored, and axes keep the order
                // they are written in. In MDX, ON 0 or ON COLUMNS decides the axis; here "x ON 1,
                // y ON 0" still makes x the first axis.
                reader.Next();
            }
            while (reader.Take(","));
            reader.Expect("FROM");
            query.Cube = instance.Cube(Name(reader.Next()));
            if (reader.TakeWord("WHERE"))
            {
                query.Where = reader.Set().SelectMany(x => x).ToList();
            }
            reader.End();
            return query;
        }

        public static List<List<MemberRef>> SetExpression(InstanceModel instance, string mdx)
        {
            var reader = new MdxReader(instance, mdx);
            var set = reader.Set();
            reader.End();
            return set;
        }

        private List<List<MemberRef>> Set()
        {
            if (Take("{"))
            {
                var items = new List<List<MemberRef>>();
                if (Take("}")) return items;
                do items.AddRange(Set());
                while (Take(","));
                Expect("}");
                return items;
            }
            if (Take("("))
            {
                var tuple = new List<MemberRef>();
                do tuple.AddRange(Set().SelectMany(x => x));
                while (Take(","));
                Expect(")");
                return new List<List<MemberRef>> { tuple };
            }
            if (TakeWord("TM1SUBSETALL"))
            {
                Expect("(");
                var hierarchy = Hierarchy(Names());
                Expect(")");
                return All(hierarchy);
            }
            if (Peek() != null && Peek().StartsWith("["))
            {
                var names = Names();
                if (TakeWord("MEMBERS")) return All(Hierarchy(names));
                var member = Member(names);
                if (TakeWord("CHILDREN"))
                {
                    return member.Hierarchy.ComponentsOf(member.Element).Select(x => new List<MemberRef> { new MemberRef { Hierarchy = member.Hierarchy, Element = x } }).ToList();
                }
                return new List<List<MemberRef>> { new List<MemberRef> { member } };
            }
            throw Error("unexpected '" + (Peek() ?? "end of text") + "'");
        }

        private static List<List<MemberRef>> All(HierarchyModel hierarchy)
        {
            return hierarchy.Elements.Select(x => new List<MemberRef> { new MemberRef { Hierarchy = hierarchy, Element = x } }).ToList();
        }

        // [a].[b].[c] read as far as the names go, leaving a trailing .Members or .Children.
        private List<string> Names()
        {
            var names = new List<string> { Name(Next()) };
            while (Peek() == "." && _position + 1 < _tokens.Count && _tokens[_position + 1].StartsWith("["))
            {
                Next();
                names.Add(Name(Next()));
            }
            if (Peek() == ".") Next();
            return names;
        }

        private HierarchyModel Hierarchy(List<string> names)
        {
            var dimension = _instance.Dimension(names[0]);
            if (names.Count == 1) return dimension;
            if (names.Count == 2) return dimension.Hierarchy(names[1]);
            throw Error("'" + string.Join(".", names) + "' is not a hierarchy");
        }

        private MemberRef Member(List<string> names)
        {
            var dimension = _instance.Dimension(names[0]);
            if (names.Count == 2) return new MemberRef { Hierarchy = dimension, Element = dimension.Element(names[1]) };
            if (names.Count == 3)
            {
                var hierarchy = dimension.Hierarchy(names[1]);
                return new MemberRef { Hierarchy = hierarchy, Element = hierarchy.Element(names[2]) };
            }
            throw Error("'" + string.Join(".", names) + "' is not a member");
        }

        private static string Name(string token)
        {
            // Only names in brackets are accepted here. MDX also accepts plain identifiers, as in
            // FROM Sales.
            if (token == null || !token.StartsWith("[")) throw new StubException(400, "Syntax error: a name in [brackets] was expected", "278");
            return token.Substring(1, token.Length - 2).Replace("]]", "]");
        }

        private string Peek()
        {
            return _position < _tokens.Count ? _tokens[_position] : null;
        }

        private string Next()
        {
            var token = Peek();
            _position++;
            return token;
        }

        private bool Take(string token)
        {
            if (Peek() != token) return false;
            _position++;
            return true;
        }

        private bool TakeWord(string word)
        {
            if (!string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase)) return false;
            _position++;
            return true;
        }

        private void Expect(string token)
        {
            if (!TakeWord(token)) throw Error("'" + token + "' expected");
        }

        private void End()
        {
            if (Peek() != null) throw Error("unexpected '" + Peek() + "'");
        }

        private StubException Error(string message)
        {
            return new StubException(400, "Syntax error in MDX: " + message, "278");
        }

        private static List<string> Tokenize(string mdx)
        {
            var tokens = new List<string>();
            var i = 0;
            while (i < mdx.Length)
            {
                var c = mdx[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '[')
                {
                    var name = new StringBuilder("[");
                    i++;
                    while (i < mdx.Length && !(mdx[i] == ']' && (i + 1 >= mdx.Length || mdx[i + 1] != ']')))
                    {
                        name.Append(mdx[i]);
                        if (mdx[i] == ']') { name.Append(']'); i++; }
                        i++;
                    }
                    tokens.Add(name.Append(']').ToString());
                    i++;
                }
                else if (char.IsLetterOrDigit(c) || c == '_')
                {
                    var start = i;
                    while (i < mdx.Length && (char.IsLetterOrDigit(mdx[i]) || mdx[i] == '_')) i++;
                    tokens.Add(mdx.Substring(start, i - start));
                }
                else
                {
                    tokens.Add(c.ToString());
                    i++;
                }
            }
            return tokens;
        }
    }
}
