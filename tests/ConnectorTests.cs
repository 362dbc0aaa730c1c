/*
 * Checks the connector's connection lifecycle against the test database. The connection opens on
 * first read and is reused until Close, after which the next read opens a new one. A connection
 * that cannot open throws on every attempt.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using DBMapper.Service;
using MySqlConnector;
using Xunit;

namespace DBMapper.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void ConnectionOpensOnFirstUseAndCloses()
        {
            var connector = new TestConnector();
            Assert.True(connector.IsDisconnected);
            var conn = connector.Connection;
            Assert.Equal(ConnectionState.Open, conn.State);
            Assert.False(connector.IsDisconnected);
            Assert.Same(conn, connector.Connection);

            connector.Close();
            Assert.True(connector.IsDisconnected);
            Assert.Equal(ConnectionState.Open, connector.Connection.State);
            Assert.NotSame(conn, connector.Connection);
            connector.Close();
        }

        class RefusedConnector : Connector
        {
            public override IDbConnection CreateConnection
            {
                // Same server and user as TestConnector but a wrong password, so opening is
                // refused.
                get { return new MySqlConnection(new MySqlConnectionStringBuilder(TestConnector.ConnectionString) { Password = "wrong" }.ConnectionString); }
            }
        }

        [Fact]
        public async Task ConnectionThatCannotOpenThrowsAndLetsOtherThreadsTry()
        {
            var connector = new RefusedConnector();
            Assert.Contains("denied", Assert.Throws<Exception>(() => connector.Connection).Message);
            // Another thread must get its own exception within ten seconds rather than hang, so a
            // failed open leaves nothing that blocks later callers.
            var other = Task.Run(() => Assert.Throws<Exception>(() => connector.Connection));
            Assert.Same(other, await Task.WhenAny(other, Task.Delay(TimeSpan.FromSeconds(10))));
        }
    }
}
