/*
 * Checks the filter rules without a server or a window: date comparisons in single leaves, nested
 * and/or/not trees built by hand, the folding of a column's UI predicates into one predicate, the
 * move of column filters into event predicates of a template read from the program's embedded
 * resources, connection strings for both logins, and the removal of events that hide an
 * exclude-empty column. Each Template call deserializes the resource again, so a test may change
 * the session it gets without touching another test's copy.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Xunit;
using XEventsProfiler.XML;

namespace XEventsProfiler.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// A fixed UTC noon; the clock times in the comments below, such as 11:00, are offsets from
        /// it.
        /// </summary>
        static readonly DateTimeOffset Noon = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// A leaf whose comparator name picks the comparison and whose value is the date in
        /// round-trip "o" format; eval compares its argument against that date, so
        /// Leaf("&gt;datetime", Noon).eval(Noon.AddSeconds(1)) is true.
        /// </summary>
        static pred_leaf Leaf(string comparator, DateTimeOffset date)
        {
            return new pred_leaf { comparator = new pred_leafComparator { package = "p0", name = comparator }, Item = new pred_leafGlobal(), value = date.ToString("o") };
        }

        static event_sessionsEvent_session Template(string name)
        {
            // The resource name joins "XEventsProfiler.templates." with the template name and
            // ".xml", and the program's assembly is found through ColumnFilter; only the first
            // session of the file is returned.
            using (var stream = typeof(ColumnFilter).Assembly.GetManifestResourceStream("XEventsProfiler.templates." + name + ".xml"))
            {
                return ((event_sessions)new XmlSerializer(typeof(event_sessions)).Deserialize(stream)).event_session[0];
            }
        }

        [Fact]
        public void DateLeafComparesBothSides()
        {
            // Each comparator is tried one second on either side of its date, so a leaf that
            // ignored the operator or swapped the sides would fail.
            Assert.True(Leaf(">datetime", Noon).eval(Noon.AddSeconds(1)));
            Assert.False(Leaf(">datetime", Noon).eval(Noon.AddSeconds(-1)));
            Assert.True(Leaf("<datetime", Noon).eval(Noon.AddSeconds(-1)));
            Assert.False(Leaf("<datetime", Noon).eval(Noon.AddSeconds(1)));
        }

        [Fact]
        public void ColumnDateFiltersAreJoinedByAnd()
        {
            var column = new melretro_gridcolumnsColumn { name = "StartTime", type = melretro_column_type.datetime };
            // Two filters on one column: after 12:00 and before 13:00.
            column.UIPredicates.Add(new UIPredicate { Operator = ">", Value = Noon.ToString("o") });
            column.UIPredicates.Add(new UIPredicate { Operator = "<", Value = Noon.AddHours(1).ToString("o") });
            // Folds the two filters into column.predicate and empties UIPredicates; 12:30 passes
            // both, 11:30 fails the first and 13:30 fails the second, which only an AND gives.
            column.IncorporateUIPredicatesAndClear();

            Assert.Empty(column.UIPredicates);
            Assert.True(column.predicate.eval(Noon.AddMinutes(30)));
            Assert.False(column.predicate.eval(Noon.AddMinutes(-30)));
            Assert.False(column.predicate.eval(Noon.AddMinutes(90)));
        }

        [Fact]
        public void OrInsideAndNeedsTheLeftAndOneOfTheRight()
        {
            // after 11:00 and (before 11:30 or after 12:30)
            var predicate = new unary_expr
            {
                ItemElementName = ItemChoiceType1.and,
                Item = new boolean_expr
                {
                    ItemElementName = ItemChoiceType.leaf,
                    Item = Leaf(">datetime", Noon.AddHours(-1)),
                    Item1ElementName = Item1ChoiceType.or,
                    Item1 = new boolean_expr
                    {
                        ItemElementName = ItemChoiceType.leaf,
                        Item = Leaf("<datetime", Noon.AddMinutes(-30)),
                        Item1ElementName = Item1ChoiceType.leaf,
                        Item1 = Leaf(">datetime", Noon.AddMinutes(30))
                    }
                }
            };
            // 11:15 is after 11:00 and before 11:30, and 12:45 is after 11:00 and after 12:30, so
            // both pass.
            Assert.True(predicate.eval(Noon.AddMinutes(-45)));
            Assert.True(predicate.eval(Noon.AddMinutes(45)));
            // 12:00 is after 11:00 but matches neither leaf of the OR, and 10:00 is before 11:30
            // but fails the left leaf, which shows that the AND is not read as an OR.
            Assert.False(predicate.eval(Noon));
            Assert.False(predicate.eval(Noon.AddHours(-2)));
        }

        [Fact]
        public void OrAndNotAtTheTopAreEvaluated()
        {
            // before 11:00 or not before 13:00
            var or = new unary_expr
            {
                ItemElementName = ItemChoiceType1.or,
                Item = new boolean_expr
                {
                    ItemElementName = ItemChoiceType.leaf,
                    Item = Leaf("<datetime", Noon.AddHours(-1)),
                    Item1ElementName = Item1ChoiceType.not,
                    Item1 = new unary_expr { ItemElementName = ItemChoiceType1.leaf, Item = Leaf("<datetime", Noon.AddHours(1)) }
                }
            };
            // 12:00 is not before 11:00 and is before 13:00, so the NOT branch is false too; 10:00
            // passes the first leaf and 14:00 passes the NOT.
            Assert.False(or.eval(Noon));
            Assert.True(or.eval(Noon.AddHours(-2)));
            Assert.True(or.eval(Noon.AddHours(2)));

            var not = new unary_expr { ItemElementName = ItemChoiceType1.not, Item = new unary_expr { ItemElementName = ItemChoiceType1.leaf, Item = Leaf(">datetime", Noon) } };
            // NOT inverts the leaf: 13:00 is after noon and gives false, 11:00 gives true.
            Assert.False(not.eval(Noon.AddHours(1)));
            Assert.True(not.eval(Noon.AddHours(-1)));
        }

        [Fact]
        public void FilterOfAnEventWithoutPredicateBecomesItsPredicate()
        {
            event_sessionsEvent_session session = Template("TSQL_duration_session");
            // With no predicate on event 0, the column filter has nothing to be joined with and
            // must become the predicate itself.
            session.@event[0].predicate = null;
            // Maps TextData to the event's statement field; "not like" turns into NOT around a
            // like_i_sql_unicode_string leaf, as the assertions below check.
            session.Columns["TextData"].UIPredicates.Add(new UIPredicate { Operator = "not like", Value = "%orders%" });

            session.IncorporateUIPredicates();

            unary_expr predicate = session.@event[0].predicate;
            Assert.Equal(ItemChoiceType1.not, predicate.ItemElementName);
            var leaf = (pred_leaf)((unary_expr)predicate.Item).Item;
            Assert.Equal("like_i_sql_unicode_string", leaf.comparator.name);
            Assert.Equal("statement", ((pred_leafEvent)leaf.Item).field);
            // Event 1 keeps its own predicate, so the filter is joined to it with AND.
            Assert.Equal(ItemChoiceType1.and, session.@event[1].predicate.ItemElementName);
        }

        [Fact]
        public void ConnectionStringForBothAuthentications()
        {
            // With Windows authentication the user is left out and IntegratedSecurity is set; the
            // database passed in is not used here, as the catalog comes out as master in this
            // case.
            var windows = new SqlConnectionStringBuilder(DataAccess.GetConnectionString(SessionInfo.WINDOWS_AUTHENTICATION, "u", "p", "host", "db", 5));
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal("", windows.UserID);
            Assert.Equal("master", windows.InitialCatalog);
            Assert.Equal("XEventsProfiler", windows.ApplicationName);

            // With SQL authentication the user, password and server name pass into the string
            // unchanged.
            var sql = new SqlConnectionStringBuilder(DataAccess.GetConnectionString(SessionInfo.SQL_AUTHENTICATION, "u", "p", "host", "db", 5));
            Assert.False(sql.IntegratedSecurity);
            Assert.Equal("u", sql.UserID);
            Assert.Equal("p", sql.Password);
            Assert.Equal("host", sql.DataSource);
        }

        [Fact]
        public void ExcludeEmptyDropsEventsThatHideTheColumn()
        {
            event_sessionsEvent_session session = Template("TSQL_duration_session");
            // The test relies on the template marking Duration as exclude-empty.
            Assert.True(session.Columns["Duration"].excludeEmpty);
            // Every event is given a ShowCount of 1, so the hidden Duration field is the only
            // reason left for an event to be dropped.
            session.@event.ForEach(evt => evt.ShowCount = 1);
            var hidden = session.@event[0];
            hidden.field.Find(f => f.display == "Duration").show = false;

            session.DropNoShowEventsAndActions();

            Assert.DoesNotContain(hidden, session.@event);
            // The other events remain, so an event is dropped on its own fields, not the whole
            // session.
            Assert.NotEmpty(session.@event);
        }
    }
}
