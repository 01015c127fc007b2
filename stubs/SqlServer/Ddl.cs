// Stand-in for SQL Server: CREATE / ALTER / DROP EVENT SESSION as templateToDDL.xsl and the updaters
// write them, with the WHERE predicates of the events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pred = System.Func<System.Func<string, bool, object>, bool>;

namespace SqlServer
{
    static partial class Server
    {
        class Ddl
        {
            static readonly string[] Ops = { "like", "not_equal", "greater_than_equal", "less_than_equal", "greater_than", "less_than", "equal", ">", "<" };
            readonly List<string> t;
            int i;

            public Ddl(string sql)
            {
                t = Regex.Matches(sql, @"N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|\w+|\S").Cast<Match>().Select(m => m.Value).ToList();
            }

            string Peek
            {
                get { return i < t.Count ? t[i] : ""; }
            }

            SqlError Syntax()
            {
                return new SqlError(102, "Incorrect syntax near '" + Peek + "'.");
            }

            bool Is(string w)
            {
                if (!Peek.Equals(w, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                i++;
                return true;
            }

            void Need(string w)
            {
                if (!Is(w))
                {
                    throw Syntax();
                }
            }

            string Name()
            {
                string s = Peek;
                if (!Regex.IsMatch(s, @"^[\[\w]"))
                {
                    throw Syntax();
                }
                i++;
                return s[0] == '[' ? s.Substring(1, s.Length - 2).Replace("]]", "]") : s;
            }

            string Dotted()
            {
                string s = Name();
                while (Is("."))
                {
                    s += "." + Name();
                }
                return s;
            }

            static string Last(string s)
            {
                return s.Substring(s.LastIndexOf('.') + 1);
            }

            string Lit()
            {
                if (Is("("))
                {
                    string v = Lit();
                    Need(")");
                    return v;
                }
                if (Is("-"))
                {
                    return "-" + Lit();
                }
                string s = Peek.StartsWith("N'") ? Peek.Substring(1) : Peek;
                i++;
                return s.StartsWith("'") ? s.Substring(1, s.Length - 2).Replace("''", "'") : s;
            }

            public void Run(bool ifExists)
            {
                // Any verb other than CREATE or DROP is run as ALTER in this stub; SQL Server
                // rejects it as a syntax error.
                string verb = Peek.ToLowerInvariant();
                i++;
                Need("EVENT");
                Need("SESSION");
                string name = Name();
                Need("ON");
                Need("SERVER");
                Session s;
                if (verb == "create")
                {
                    if (sessions.ContainsKey(name))
                    {
                        throw new SqlError(25631, "The event session, \"" + name + "\", already exists. Choose a unique name for the event session.");
                    }
                    s = new Session { Name = name };
                    Body(s);
                    sessions[name] = s;
                }
                else if (!ifExists || sessions.ContainsKey(name))
                {
                    s = Find(name, verb);
                    if (verb == "drop")
                    {
                        sessions.Remove(name);
                        EndStreams(s);
                    }
                    else
                    {
                        Body(s);
                    }
                }
            }

            void Body(Session s)
            {
                while (Peek != "" && Peek != ";")
                {
                    if (Is("ADD"))
                    {
                        if (Is("EVENT"))
                        {
                            s.Events.Add(Event());
                        }
                        else
                        {
                            Need("TARGET");
                            Target(s);
                        }
                    }
                    else if (Is("DROP"))
                    {
                        if (Is("EVENT"))
                        {
                            string n = Last(Dotted());
                            s.Events.RemoveAll(e => e.Name == n);
                        }
                        else
                        {
                            Need("TARGET");
                            // Only the event_file target is tracked in this stub; dropping any
                            // other target changes nothing, whereas SQL Server removes it from the
                            // session.
                            if (Last(Dotted()) == "event_file")
                            {
                                s.File = null;
                            }
                        }
                    }
                    else if (Is("STATE"))
                    {
                        Need("=");
                        if (Is("START"))
                        {
                            Start(s);
                        }
                        else
                        {
                            Need("STOP");
                            Stop(s);
                        }
                    }
                    else if (Is("WITH"))
                    {
                        // Everything after WITH is skipped in this stub, unlike SQL Server, which
                        // checks and applies the session options.
                        i = t.Count;
                    }
                    else if (!Is(","))
                    {
                        throw Syntax();
                    }
                }
            }

            Ev Event()
            {
                var e = new Ev { Name = Last(Dotted()) };
                if (Is("("))
                {
                    while (!Is(")"))
                    {
                        if (Is("ACTION"))
                        {
                            Need("(");
                            do
                            {
                                e.Actions.Add(Last(Dotted()));
                            } while (Is(","));
                            Need(")");
                        }
                        else
                        {
                            Need("WHERE");
                            e.Where = Or();
                        }
                    }
                }
                return e;
            }

            void Target(Session s)
            {
                string n = Last(Dotted());
                string file = null;
                if (Is("("))
                {
                    Need("SET");
                    do
                    {
                        string k = Name();
                        Need("=");
                        string v = Lit();
                        file = k.Equals("filename", StringComparison.OrdinalIgnoreCase) ? v : file;
                    } while (Is(","));
                    Need(")");
                }
                if (n == "event_file")
                {
                    s.File = file;
                    NewFile(s);
                }
            }

            Pred Or()
            {
                var a = And();
                while (Is("OR"))
                {
                    var l = a;
                    var r = And();
                    a = g => l(g) || r(g);
                }
                return a;
            }

            Pred And()
            {
                var a = Not();
                while (Is("AND"))
                {
                    var l = a;
                    var r = Not();
                    a = g => l(g) && r(g);
                }
                return a;
            }

            // NOT, a parenthesized predicate, or a comparator call [package].[name](operand, value)
            // whose operand is [package].[action] or [field].
            Pred Not()
            {
                if (Is("NOT"))
                {
                    var x = Not();
                    return g => !x(g);
                }
                if (Is("("))
                {
                    var x = Or();
                    Need(")");
                    return x;
                }
                // Only the comparator-call form is parsed; the infix form such as [field] > value,
                // which SQL Server also accepts, fails here with 25623.
                string op = Last(Dotted()).ToLowerInvariant();
                int k = Array.FindIndex(Ops, op.Contains);
                if (k < 0)
                {
                    throw new SqlError(25623, "The predicate comparator \"" + op + "\" is not valid.");
                }
                Need("(");
                string operand = Dotted();
                Need(",");
                string v = Lit();
                Need(")");
                char kind = op.Contains("int") ? 'n' : op.Contains("datetime") ? 'd' : 's';
                return g => Compare(k, kind, g(Last(operand), operand.Contains(".")), v);
            }

            static bool Compare(int k, char kind, object a, string v)
            {
                var inv = CultureInfo.InvariantCulture;
                string s = Convert.ToString(a, inv) ?? "";
                if (k == 0)
                {
                    return Regex.IsMatch(s, "^" + Regex.Escape(v).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                }
                decimal x, y;
                DateTime dx, dy;
                int c = kind == 'n' && decimal.TryParse(s, NumberStyles.Float, inv, out x) && decimal.TryParse(v, NumberStyles.Float, inv, out y) ? x.CompareTo(y)
                    : kind == 'd' && DateTime.TryParse(s, inv, DateTimeStyles.None, out dx) && DateTime.TryParse(v, inv, DateTimeStyles.None, out dy) ? dx.CompareTo(dy)
                    : string.Compare(s, v, StringComparison.OrdinalIgnoreCase);
                switch (k)
                {
                    case 1: return c != 0;
                    case 2: return c >= 0;
                    case 3: return c <= 0;
                    case 4:
                    case 7: return c > 0;
                    case 5:
                    case 8: return c < 0;
                }
                return c == 0;
            }
        }
    }
}
