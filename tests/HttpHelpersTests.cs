/*
 * Tests for BReq and PdsNotificationHelper, each against a LocalHttpServer given a canned reply
 * body or status. Each test calls the helper, checks its return value or exception, and reads the
 * request the server recorded through Last or Requests.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Tests
{
    public class HttpHelpersTests
    {
        [Fact]
        public void NotificaEventoPostsToThePdsServiceAndReturnsRetValue()
        {
            using (var server = new LocalHttpServer { Body = "{\"FuncName\":\"x\",\"RetValue\":\"EVENTO_OK\"}" })
            {
                // This is a static member of BReq that points the PDS calls at the local server;
                // nothing in this class resets it.
                BReq._LocalMapUrl = server.BaseUrl;

                // The "_ASYNC" ending of the event name is expected to become AsynCall true with
                // the event name "SALVA_VISITA", as checked below.
                string ret = PdsNotificationHelper.NotificaEvento("SALVA_VISITA_ASYNC", "<v/>", "rg");

                var sent = JObject.Parse(server.Last.Body);
                // ParametersByRef[0] is itself a JSON string, so it is parsed a second time.
                var param = JObject.Parse((string)sent["ParametersByRef"][0]);
                Assert.Equal("EVENTO_OK", ret);
                Assert.Equal("POST", server.Last.Method);
                Assert.Equal("/PDS_Interface/call_service.asmx/CallService?SKEY=SRV_NOTIFICAEVENTO", server.Last.PathAndQuery);
                Assert.Equal("text/plain", server.Last.Headers["Content-Type"]);
                // The request must carry a PDS_KEY cookie whose value parses as a Guid.
                Assert.True(Guid.TryParse(server.Last.Cookies["PDS_KEY"]?.Value, out _));
                Assert.Equal("PdsServiceInterface.NotificaEvento", (string)sent["FuncName"]);
                Assert.True((bool)sent["AsynCall"]);
                Assert.Equal("SALVA_VISITA", (string)param["Nome_Evento"]);
                Assert.Equal("<v/>", (string)param["DatiXml"]);
                Assert.Equal("rg", (string)param["Rg_Regole_Stream"]);
            }
        }

        [Fact]
        public void HttpGetSendsBackTheCookiesOfEarlierReplies()
        {
            using (var server = new LocalHttpServer { Body = "pagina", SetCookie = "SESSION=abc; Path=/" })
            {
                // Both calls use the same instance, which is what makes the cookie of the first
                // reply come back.
                var req = new BReq();

                Assert.Equal("pagina", req.HttpGet(server.BaseUrl + "/uno"));
                Assert.Equal("pagina", req.HttpGet(server.BaseUrl + "/due", 5000));

                // The first request has no cookie; the second carries SESSION=abc from the
                // Set-Cookie of the first reply.
                Assert.Null(server.Requests[0].Cookies["SESSION"]);
                Assert.Equal("abc", server.Last.Cookies["SESSION"].Value);
                // A fixed User-Agent is sent.
                Assert.Equal("USR-W3D", server.Last.Headers["User-Agent"]);
            }
        }

        [Fact]
        public void HttpPostWrapsATextXmlBodyAndSendsTheAuthorization()
        {
            using (var server = new LocalHttpServer { Body = "fatto" })
            {
                string ret = new BReq().HttpPost(server.BaseUrl + "/svc", "<a/>", "text/xml", "Bearer t0k");

                Assert.Equal("fatto", ret);
                // A text/xml body is wrapped in an XML declaration and a Body element, with the
                // payload escaped; TrimEnd drops any trailing line break.
                Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><Body>&lt;a/&gt;</Body>", server.Last.Body.TrimEnd());
                Assert.Equal("Bearer t0k", server.Last.Headers["Authorization"]);
            }
        }

        [Theory]
        [InlineData(401, "Accesso negato: Unauthorized")]
        [InlineData(500, "Internal Server Error")]
        public void HttpPostTurnsAnErrorStatusIntoAnException(int status, string message)
        {
            using (var server = new LocalHttpServer { Status = status })
            {
                // xUnit's Assert.Throws needs exactly Exception, not a subclass such as
                // WebException.
                var ex = Assert.Throws<Exception>(() => new BReq().HttpPost(server.BaseUrl + "/svc", "x"));

                Assert.Equal(message, ex.Message);
            }
        }

        [Fact]
        public void WebApiCallFastPostsXmlAndThrowsWebExceptionOnAnErrorStatus()
        {
            using (var server = new LocalHttpServer { Body = "<ok/>" })
            {
                // The body is posted as is, with no wrapping, and the reply body is returned.
                Assert.Equal("<ok/>", BReq.WebApiCallFast(server.BaseUrl + "/api", "<q/>", 5000));
                Assert.Equal("<q/>", server.Last.Body.TrimEnd());
                Assert.Equal("text/xml;charset=utf-8", server.Last.Headers["Content-Type"]);

                // Serve reads Status at each reply, so the change takes effect on the next call.
                server.Status = 503;
                Assert.Equal(WebExceptionStatus.ProtocolError, Assert.Throws<WebException>(() => BReq.WebApiCallFast(server.BaseUrl + "/api", "<q/>", 5000)).Status);
            }
        }
    }
}
