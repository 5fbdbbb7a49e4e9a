/*
 * Checks library entry points that rely on native code. NativeApiTests gives each test its own
 * empty temporary file and points the MILLEAPI_DB environment variable at it before the test body
 * runs. The schema tests write a version into that file and read it back through
 * AggiornamentoSchemaDll. The RSS_API test drives an alignment handle against a loopback
 * TcpListener. SingleApplicationTests executes a program in each of two AppDomains, then calls
 * SingleApplication.Run inside them and passes each result back through the domain's data slots.
 */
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
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh file, which
        /// GetTempFileName creates empty.
        /// </summary>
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

            // With false, the stored version is expected to stay "2"; only the true argument
            // raises it.
            schema.AggiornaSchema(false);
            Assert.Equal("2", schema.DammiVersioneDatabase());

            schema.AggiornaSchema(true);
            Assert.Equal(schema.DammiUltimaVersioneSchema(), schema.DammiVersioneDatabase());
            // Guards against the last schema version being "2" itself, which would let the
            // previous assertion pass with no update.
            Assert.NotEqual("2", schema.DammiVersioneDatabase());
        }

        /// <summary>
        /// "99" is expected to fail with a message containing "recente", and the non-numeric
        /// "nessuna" with one containing "non valida".
        /// </summary>
        [Theory]
        [InlineData("99", "recente")]
        [InlineData("nessuna", "non valida")]
        public void AnErrorOfTheLibraryComesBackAsAggiornamentoSchemaException(string content, string message)
        {
            File.WriteAllText(database, content);

            var error = Assert.Throws<AggiornamentoSchemaException>(() => new AggiornamentoSchemaDll().AggiornaSchema(true));

            Assert.Contains(message, error.Message);
            // A failed update must leave the file content untouched.
            Assert.Equal(content, File.ReadAllText(database));
        }

        [Fact]
        public void RrsAlignmentRunsWhileTheServerKeepsTheConnectionOpen()
        {
            // Port 0 lets the system choose a free port, which is read back after Start.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string port = ((IPEndPoint)server.LocalEndpoint).Port.ToString();
            int h = RSS_API.API_RRS_New();
            try
            {
                Assert.Equal((int)Status.disabilitato, RSS_API.API_RRS_GetInfo(h));
                RSS_API.API_RRS_SetFilterBallonTip(h, 1);
                // start_allinea returns before the server accepts. While the accepted client is
                // open the status must be in_corso, and once the using block closes it from the
                // server side it must be attivo.
                RSS_API.API_RRS_start_allinea(h, 1, "medico", "segreta", "127.0.0.1", port, "");
                using (server.AcceptTcpClient())
                    Assert.Equal((int)Status.in_corso, RSS_API.API_RRS_GetInfo(h));
                Assert.Equal((int)Status.attivo, RSS_API.API_RRS_GetInfo(h));
                Assert.Equal(1, RSS_API.API_IsServerListen(0, "ncacn_ip_tcp", "127.0.0.1", port, "", ""));
            }
            finally
            {
                // Deleting the handle in finally releases it even when an assertion fails.
                // Afterwards the same handle reports errore, and with the listener stopped
                // API_IsServerListen gives 0.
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
        /// A test runner has no entry assembly and Mono's named mutexes are process-local, so each start
        /// is made in an AppDomain of this process that has run a program: the example host (without
        /// arguments it prints its usage), and a copy of it under another file name.
        /// </summary>
        [Fact]
        public void RunRefusesOnlyASecondStartOfTheSameProgram()
        {
            string example = typeof(MilleMessageExample.Program).Assembly.Location;
            string renamed = Path.Combine(Path.GetDirectoryName(example), "OtherProgram.exe");
            File.Copy(example, renamed, true);
            AppDomain first = Started(example), second = Started(renamed);
            try
            {
                // The first Run claims the program and a repeat in the same domain is refused. The
                // copy under another file name counts as a different program, so its Run still
                // succeeds.
                Assert.True(Run(first));
                Assert.False(Run(first));
                Assert.True(Run(second));
            }
            finally
            {
                // Both domains are unloaded before the copy they loaded is deleted.
                AppDomain.Unload(first);
                AppDomain.Unload(second);
                File.Delete(renamed);
            }
        }

        private static AppDomain Started(string program)
        {
            // The new domain reuses this domain's setup, so it resolves assemblies from the same
            // base folder.
            AppDomain domain = AppDomain.CreateDomain(program, null, AppDomain.CurrentDomain.SetupInformation);
            domain.ExecuteAssembly(program);
            return domain;
        }

        private static bool Run(AppDomain domain)
        {
            // DoCallBack runs the static method inside the target domain. Because it returns
            // nothing, the result travels through SetData and GetData under the key "run".
            domain.DoCallBack(RunInThisDomain);
            return (bool)domain.GetData("run");
        }

        private static void RunInThisDomain()
        {
            AppDomain.CurrentDomain.SetData("run", SingleApplication.Run());
        }
    }
}
