/*
 * Checks two data helpers against fixed expectations: key-path reading and writing over nested
 * dictionaries and lists, and the criteria builders that turn match conditions into a
 * parameterised clause, a literal SQL string and a parameter dictionary.
 */
using System;
using System.Collections.Generic;
using Telvevan.Core;
using Telvevan.Core.Data;
using Xunit;

namespace Telvevan.Core.Tests
{
    public class DataTests
    {
        [Fact]
        public void KeyPath_SetsAndGetsNestedValues_ThroughDictionariesAndLists()
        {
            IDictionary<string, object> dic = new Dictionary<string, object>();
            // The dictionary starts empty, yet the three-segment path must read back afterwards,
            // so missing levels are created on the way.
            dic.SetValue("Server.Db.Type", "SQLite");
            dic.SetValue("Devices", new List<object> { new Dictionary<string, object> { { "SN", "A1" } }, new Dictionary<string, object> { { "SN", "B2" } } });

            Assert.Equal("SQLite", dic.GetStringValue("Server.Db.Type"));
            // Indexes are zero-based: [1] picks the second device, whose SN is B2.
            Assert.Equal("B2", dic.GetStringValue("Devices[1].SN"));
            dic.SetValue("Names", new List<object> { "A", "B" });
            Assert.Equal("B", dic.GetStringValue("Names[1]"));
            Assert.Null(dic.GetStringValue("Server.Db.Missing"));
            // A missing last segment gives null, but a missing first level throws.
            Assert.Throws<Exception>(() => dic.GetStringValue("Missing.Key"));
            // A key path cannot go through a value that is not a dictionary.
            Assert.Throws<Exception>(() => dic.SetValue("Server.Db.Type.Name", "x"));

            var obj = new DynamicObject(dic);
            Assert.Equal(DbType.SQLite, obj.GetEnumValue<DbType>("Server.Db.Type"));
            // Through DynamicObject the same missing path gives null instead of throwing.
            Assert.Null(obj.GetStringValue("Missing.Key"));
        }

        [Fact]
        public void Criteria_BuildWhereClauseAndParameters_AndEscapeFullSql()
        {
            var criteria = OrderByCriteria.Desc(
                SearchCriteria.Match("Name", "O'Brien", MatchType.Equals)
                    .AndMatch("Code", "12", MatchType.StringContains)
                    .OrMatch("Deleted", 0, MatchType.Equals),
                "Date");

            // Names become lower-case @ parameters, the AND pair gets an extra pair of
            // parentheses, and StringContains turns into like.
            Assert.Equal("WHERE ((Name=@name) AND (Code like @code)) OR (Deleted=@deleted) ORDER BY Date DESC", criteria.GetSql());
            // The literal form doubles the quote in O'Brien, wraps the contains value in % signs
            // and quotes even the number 0.
            Assert.Equal("WHERE ((Name='O''Brien') AND (Code like '%12%')) OR (Deleted='0') ORDER BY Date DESC", criteria.GetFullSql());
            var parameters = (IDictionary<string, object>)criteria.GetParameter();
            Assert.Equal("O'Brien", parameters["@name"]);
            Assert.Equal("%12%", parameters["@code"]);
            // The parameter keeps its int type, while the contains value is stored already wrapped
            // as %12%.
            Assert.Equal(0, parameters["@deleted"]);

            // NoneCriteria drops out, and the exam search's SpecialValue is a contains match.
            var search = new AndCriteria(new[] { SearchCriteria.Default, new MatchCriteria("Code", "7", MatchType.SpecialValue) });
            Assert.Equal("WHERE (Code like '%7%')", search.GetFullSql());
            Assert.Throws<NotSupportedException>(() => new MatchCriteria("Age", 3, MatchType.GreaterThan).GetSql());
        }

        [Fact]
        public void Criteria_MatchingOnePropertyTwice_GivesEachMatchItsOwnParameter()
        {
            var criteria = SearchCriteria.Default.OrMatch("FirstName", "Ann", MatchType.Equals).OrMatch("FirstName", "Bo", MatchType.Equals);

            // Starting from Default wraps the first match twice, and the repeated FirstName gets
            // @firstname2 so both values stay apart.
            Assert.Equal("WHERE ((FirstName=@firstname)) OR (FirstName=@firstname2)", criteria.GetSql());
            var parameters = (IDictionary<string, object>)criteria.GetParameter();
            Assert.Equal(("Ann", "Bo"), (parameters["@firstname"], parameters["@firstname2"]));
        }
    }
}
