using System;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Xunit;
using XEventsProfiler.XML;

namespace XEventsProfiler.Tests
{
    public class RulesTests
    {
        static readonly DateTimeOffset Noon = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

        static pred_leaf Leaf(string comparator, DateTimeOffset date)
        {
            return new pred_leaf { comparator = new pred_leafComparator { package = "p0", name = comparator }, Item = new pred_leafGlobal(), value = date.ToString("o") };
        }

        [Fact]
        public void DateLeafComparesBothSides()
        {
            Assert.True(Leaf(">datetime", Noon).eval(Noon.AddSeconds(1)));
            Assert.False(Leaf(">datetime", Noon).eval(Noon.AddSeconds(-1)));
            Assert.True(Leaf("<datetime", Noon).eval(Noon.AddSeconds(-1)));
            Assert.False(Leaf("<datetime", Noon).eval(Noon.AddSeconds(1)));
        }

        [Fact]
        public void ColumnDateFiltersAreJoinedByAnd()
        {
            var column = new melretro_gridcolumnsColumn { name = "StartTime", type = melretro_column_type.datetime };
            column.UIPredicates.Add(new UIPredicate { Operator = ">", Value = Noon.ToString("o") });
            column.UIPredicates.Add(new UIPredicate { Operator = "<", Value = Noon.AddHours(1).ToString("o") });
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
            Assert.True(predicate.eval(Noon.AddMinutes(-45)));
            Assert.True(predicate.eval(Noon.AddMinutes(45)));
            Assert.False(predicate.eval(Noon));
            Assert.False(predicate.eval(Noon.AddHours(-2)));
        }

        [Fact]
        public void ConnectionStringForBothAuthentications()
        {
            var windows = new SqlConnectionStringBuilder(DataAccess.GetConnectionString(SessionInfo.WINDOWS_AUTHENTICATION, "u", "p", "host", "db", 5));
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal("", windows.UserID);
            Assert.Equal("master", windows.InitialCatalog);
            Assert.Equal("XEventsProfiler", windows.ApplicationName);

            var sql = new SqlConnectionStringBuilder(DataAccess.GetConnectionString(SessionInfo.SQL_AUTHENTICATION, "u", "p", "host", "db", 5));
            Assert.False(sql.IntegratedSecurity);
            Assert.Equal("u", sql.UserID);
            Assert.Equal("p", sql.Password);
            Assert.Equal("host", sql.DataSource);
        }

        [Fact]
        public void ExcludeEmptyDropsEventsThatHideTheColumn()
        {
            event_sessionsEvent_session session;
            using (var stream = typeof(ColumnFilter).Assembly.GetManifestResourceStream("XEventsProfiler.templates.TSQL_duration_session.xml"))
            {
                session = ((event_sessions)new XmlSerializer(typeof(event_sessions)).Deserialize(stream)).event_session[0];
            }
            Assert.True(session.Columns["Duration"].excludeEmpty);
            session.@event.ForEach(evt => evt.ShowCount = 1);
            var hidden = session.@event[0];
            hidden.field.Find(f => f.display == "Duration").show = false;

            session.DropNoShowEventsAndActions();

            Assert.DoesNotContain(hidden, session.@event);
            Assert.NotEmpty(session.@event);
        }
    }
}
