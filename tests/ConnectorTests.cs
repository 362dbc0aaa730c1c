using System.Data;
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
    }
}
