/*
 * Checks how values are turned into SQL literal text and DbType values. Strings and chars are
 * quoted and escaped, dates use a fixed format, enums become numbers and null becomes null. Output
 * must not depend on the current culture. Both converters must map types to DbType the same way.
 */
using System;
using System.Data;
using System.Globalization;
using Xunit;

namespace DBMapper.Tests
{
    public class ValueTests
    {
        [Fact]
        public void ValuesBecomeSqlTextAndDbTypes()
        {
            var converter = ObjectToSqlConverter.Converter;
            Assert.Equal("null", converter.Value(null));
            // Single quotes are doubled and each backslash is doubled.
            Assert.Equal("'O''Brien \\\\ x'", converter.Value("O'Brien \\ x"));
            Assert.Equal("'AQID'", converter.Value(new byte[] { 1, 2, 3 }));
            Assert.Equal("'2026-01-02 03:04:05'", converter.Value(new DateTime(2026, 1, 2, 3, 4, 5)));
            Assert.Equal("42", converter.Value(42));
            Assert.Equal("'00000000-0000-0000-0000-000000000001'", converter.Value(new Guid("00000000-0000-0000-0000-000000000001")));
            Assert.Equal("''''", converter.Value('\''));
            // Enums are written as their numeric value.
            Assert.Equal("1", converter.Value(Kind.Dog));
            var culture = CultureInfo.CurrentCulture;
            // A culture with formats different from the invariant one is set so that
            // culture-dependent formatting would change the output; the finally block restores it
            // for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("fa-IR");
            try
            {
                Assert.Equal("1.5", converter.Value(1.5m));
                Assert.Equal("'2026-01-02 03:04:05'", converter.Value((DateTime?)new DateTime(2026, 1, 2, 3, 4, 5)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Both converters must agree: enums map to Int32, nullable values map by their
            // underlying type, null maps to Object and an unsupported type such as TimeSpan
            // throws.
            foreach (Func<object, DbType> getDBType in new Func<object, DbType>[] { converter.GetDBType, DataTypeConverter.Current.GetDBType })
            {
                Assert.Equal(DbType.Int32, getDBType(5));
                Assert.Equal(DbType.String, getDBType("x"));
                Assert.Equal(DbType.Object, getDBType(null));
                Assert.Equal(DbType.Int32, getDBType(Kind.Dog));
                Assert.Equal(DbType.Int64, getDBType((long?)5));
                Assert.Throws<Exception>(() => getDBType(TimeSpan.Zero));
            }
        }
    }
}
