using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Utility;
using Utility.Schema;
using Utility.SingleInstance;
using Xunit;
using Status = Utility.RSS_API.status_embedded_RRS;

namespace Tests
{
    public class NativeApiTests : IDisposable
    {
        private readonly string database = Path.GetTempFileName();

        public NativeApiTests()
        {
            Environment.SetEnvironmentVariable("MILLEAPI_DB", database);
        }

        public void Dispose()
        {
            File.Delete(database);
        }

        [Fact]
        public void AggiornaSchemaRaisesTheDatabaseToTheLastVersion()
        {
            File.WriteAllText(database, "2");
            IAggiornamentoSchema schema = new AggiornamentoSchemaDll();

            schema.AggiornaSchema(false);
            Assert.Equal("2", schema.DammiVersioneDatabase());

            schema.AggiornaSchema(true);
            Assert.Equal(schema.DammiUltimaVersioneSchema(), schema.DammiVersioneDatabase());
            Assert.NotEqual("2", schema.DammiVersioneDatabase());
        }

        [Theory]
        [InlineData("99", "recente")]
        [InlineData("nessuna", "non valida")]
        public void AnErrorOfTheLibraryComesBackAsAggiornamentoSchemaException(string content, string message)
        {
            File.WriteAllText(database, content);

            var error = Assert.Throws<AggiornamentoSchemaException>(() => new AggiornamentoSchemaDll().AggiornaSchema(true));

            Assert.Contains(message, error.Message);
            Assert.Equal(content, File.ReadAllText(database));
        }

        [Fact]
        public void RrsAlignmentRunsWhileTheServerKeepsTheConnectionOpen()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string port = ((IPEndPoint)server.LocalEndpoint).Port.ToString();
            int h = RSS_API.API_RRS_New();
            try
            {
                Assert.Equal((int)Status.disabilitato, RSS_API.API_RRS_GetInfo(h));
                RSS_API.API_RRS_SetFilterBallonTip(h, 1);
                RSS_API.API_RRS_start_allinea(h, 1, "medico", "segreta", "127.0.0.1", port, "");
                using (server.AcceptTcpClient())
                    Assert.Equal((int)Status.in_corso, RSS_API.API_RRS_GetInfo(h));
                Assert.Equal((int)Status.attivo, RSS_API.API_RRS_GetInfo(h));
                Assert.Equal(1, RSS_API.API_IsServerListen(0, "ncacn_ip_tcp", "127.0.0.1", port, "", ""));
            }
            finally
            {
                RSS_API.API_RRS_Delete(h);
                server.Stop();
            }
            Assert.Equal((int)Status.errore, RSS_API.API_RRS_GetInfo(h));
            Assert.Equal(0, RSS_API.API_IsServerListen(0, "ncacn_ip_tcp", "127.0.0.1", port, "", ""));
        }
    }

    public class SingleApplicationTests
    {
        /// <summary>
        /// Mono's named mutexes are process-local, so the second start is made in this process.
        /// </summary>
        [Fact]
        public void RunIsFalseWhileTheMutexIsAlreadyHeld()
        {
            Assert.True(SingleApplication.Run());
            Assert.False(SingleApplication.Run());
        }
    }
}
