/*
 * Checks three parts of EMSWindowsCommon without any state shared between the facts. One fact runs
 * RestClient against a one-shot HttpListener on a free loopback port. One sends two logging calls
 * to the same log file. The last calls the string extensions on null and on non-null values.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EMSWindowsCommon;
using EMSWindowsCommon.Log;
using EMSWindowsCommon.Log4Net;
using Xunit;

namespace EMSWindows.Tests
{
    public class CommonTests
    {
        [Fact]
        public void RestClientSendsVerbAndBodyAndReturnsAnswer()
        {
            // Binding to port 0 makes the operating system choose a free port; the listener is
            // stopped right away so the HttpListener below can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://localhost:" + port + "/devices/D1.json";

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Start();
                // The task serves exactly one request. GetContext blocks until the client
                // connects, so it runs off the test thread, which then makes the call.
                var served = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    string received;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        received = context.Request.HttpMethod + " " + context.Request.ContentType + " " + reader.ReadToEnd();
                    // The verb, content type and body are echoed inside a JSON string, with double
                    // quotes turned into single ones so the reply stays valid JSON: the body
                    // {"Active":1} comes back as {'Active':1}.
                    byte[] answer = Encoding.UTF8.GetBytes("{\"got\":\"" + received.Replace("\"", "'") + "\"}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                });

                var client = new RestClient
                {
                    EndPoint = url,
                    Method = HttpVerb.PATCH,
                    PostData = "{\"Active\":1}",
                    ContentType = "application/json"
                };

                // The expected text is "PATCH", the content type and the quote-swapped body. It
                // matches only if MakeRequest sent all three as configured and returned the
                // response body as it came.
                Assert.Equal("{\"got\":\"PATCH application/json {'Active':1}\"}", client.MakeRequest());
            }
        }

        [Fact]
        public void LoggersWriteToTheLogFile()
        {
            // A new GUID per run makes the assertions match only this run's lines, since the whole
            // log file is read and may hold older text.
            string run = System.Guid.NewGuid().ToString("N");
            Singleton.GetObject(typeof(CommonTests)).Fatal("Tests", "Log", "fatal-" + run);
            ErrorLog.WriteErrorLog(new EMSWindowsPropertyLayer.ExceptionMessage { Message = "ConnectionState.Connected " + run });
            // The file is read straight after the two calls, so the test relies on both writes
            // having reached EMSWindows.log by then.
            string text = File.ReadAllText(Path.Combine(LogFiles.Folder, "EMSWindows.log"));
            // The expected text shows the three Fatal arguments joined with " : ".
            Assert.Contains("Tests : Log : fatal-" + run, text);
            Assert.Contains("ConnectionState.Connected " + run, text);
        }

        [Fact]
        public void SafeExtensionsTurnNullIntoEmpty()
        {
            // Typed null variables are needed to call the extensions on null; C# allows this
            // because extension calls are static method calls.
            object none = null;
            string noText = null;
            Assert.Equal("", none.ToSafeString());
            Assert.Equal("", noText.ToSafeUpperString());
            Assert.Equal("42", 42L.ToSafeString());
            Assert.Equal("D-1", "d-1".ToSafeUpperString());
        }
    }
}
