/*
 * Checks how MobileServerService handles its sign-in token and server errors by injecting a
 * FakeServer through IMobileServiceClientFactory. Every client the factory makes shares one
 * FakeServer. That server counts sign-ins, aborts and the tokens each call carried, and it can
 * revoke tokens, set their lifetime or force an error status. The cached token is static in
 * MobileServerService, so the constructor clears it by reflection before building the service.
 * xUnit's new instance per test gives each test its own fake.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.ServiceModel.Description;
using System.Xml.Linq;
using meldaRel;
using meldaRel.MobileServer;
using Xunit;

namespace EMSWindows.Tests
{
    // Token rules of MobileServerService, through a fake server behind IMobileServiceClientFactory.
    public class MeldaRelTests
    {
        class FakeServer : IMobileServiceClientFactory
        {
            /// <summary>
            /// Null means ValidateUser sends no ExpiryDate; otherwise each token expires this long
            /// after sign-in.
            /// </summary>
            public TimeSpan? Lifetime;
            /// <summary>
            /// Counts sign-ins and also numbers the tokens t1, t2 and so on.
            /// </summary>
            public int SignIns;
            /// <summary>
            /// A nonzero value makes GetCAD_Summary answer with this status and the message
            /// "refused". GetPatientDetails2 always answers with the current ErrorStatus.
            /// </summary>
            public int ErrorStatus;
            public HashSet<string> Revoked = new HashSet<string>();
            public List<string> TokensSeen = new List<string>();
            public int Aborts;
            public IMobileServiceClient CreateMobileServiceClient(string endpoint) { return new FakeClient(this); }
            public IMobileServiceClient CreateMobileServiceClientForToken() { return new FakeClient(this); }
        }

        class FakeClient : IMobileServiceClient
        {
            readonly FakeServer server;
            public FakeClient(FakeServer server) { this.server = server; }
            public ServiceEndpoint Endpoint { get; } = new ServiceEndpoint(new ContractDescription("IMobileService"));
            public void Open() { }
            public void Close() { }
            public void Abort() { server.Aborts++; }

            public GenericReturnType ValidateUser(string username, string password)
            {
                // The pre-increment makes the first token t1.
                var xml = new XElement("Result", new XElement("Token", "t" + ++server.SignIns));
                if (server.Lifetime.HasValue)
                    xml.Add(new XElement("ExpiryDate", DateTime.UtcNow.Add(server.Lifetime.Value).ToString("O")));
                return new GenericReturnType { ReturnDataXML = xml };
            }

            public GenericReturnType GetCAD_Summary(int serviceID)
            {
                // Reads the token that the service attached through the EndpointBehavior on this
                // client's endpoint, so the fake records exactly what the call carried.
                string token = ((EndpointBehavior)Endpoint.EndpointBehaviors[typeof(EndpointBehavior)]).Token;
                server.TokensSeen.Add(token);
                // The 401 check for a revoked token comes before the ErrorStatus check, so a
                // revoked token is reported as unauthorised even when an error status is set.
                if (server.Revoked.Contains(token)) return new GenericReturnType { StatusCode = 401 };
                if (server.ErrorStatus != 0) return new GenericReturnType { StatusCode = server.ErrorStatus, StatusMessage = "refused" };
                return new GenericReturnType { ReturnData = "cad " + serviceID };
            }

            public GenericReturnType CloseChart(string u, byte[] p, long prid, long s, string d) { throw new NotSupportedException(); }
            public GenericReturnType GetPatientDetails2(int s, string l, string f, DateTime dob, string ssn, string d) { return new GenericReturnType { StatusCode = server.ErrorStatus, StatusMessage = "refused" }; }
            public GenericReturnType GetPatientInfo2(int s, int ptid, string d) { throw new NotSupportedException(); }
            public GenericReturnType GetPatientDataSet2(int s, int ptid, int u, string d, string v) { throw new NotSupportedException(); }
            public GenericReturnType FillLocalSqliteSchemaByVersion(string d, string v) { throw new NotSupportedException(); }
            public GenericReturnType UploadChart(string x, string d, string v) { throw new NotSupportedException(); }
            public GenericReturnType UpdateDeviceStatus(string d, int s, string v, int u, int n, string os, string lo, string li) { throw new NotSupportedException(); }
            public GenericReturnType SubmitSupportTicket2(DataTable t, string d) { throw new NotSupportedException(); }
            public GenericReturnType GetCAD_Mobile(string d, int s) { throw new NotSupportedException(); }
            public GenericReturnType GetCAD_Row(string d, int s, string id) { throw new NotSupportedException(); }
            public GenericReturnType GetCAD_TSModified(string d, int s, string id) { throw new NotSupportedException(); }
        }

        readonly FakeServer server = new FakeServer();
        readonly MobileServerService service;

        public MeldaRelTests()
        {
            // The cached token is static: start each test without one.
            typeof(MobileServerService).GetProperty("TokenData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The service takes the fake as its client factory, so every call below reaches
            // server.
            service = new MobileServerService("XMLBasedMobileComm", "user", "cGFzcw==", server);
        }

        [Fact]
        public void TokenIsRenewedOnlyWithinTwoMinutesOfExpiry()
        {
            // With a one-minute lifetime, each token is already inside the two-minute renewal
            // window, so the second call signs in again and gets t2. With an hour's lifetime, t3
            // is issued once and then reused.
            server.Lifetime = TimeSpan.FromMinutes(1);
            Assert.Equal("t1", service.GetToken());
            Assert.Equal("t2", service.GetToken());
            server.Lifetime = TimeSpan.FromHours(1);
            Assert.Equal("t3", service.GetToken());
            Assert.Equal("t3", service.GetToken());
        }

        [Fact]
        public void UnauthorizedCallIsRetriedOnceWithTheRenewedToken()
        {
            // Revoking t1 makes the first call get a 401. The service signs in for t2 and repeats
            // the call once. The next call reuses t2, so there are only two sign-ins.
            server.Revoked.Add("t1");
            Assert.Equal("cad 7", service.GetCAD_Summary(7).ReturnData);
            Assert.Equal(new[] { "t1", "t2" }, server.TokensSeen);
            service.GetCAD_Summary(8);
            Assert.Equal("t2", server.TokensSeen[2]);
            Assert.Equal(2, server.SignIns);
        }

        [Fact]
        public void ErrorStatusIsRaisedAsConfigurationException()
        {
            // A 500 status comes out as ComConfigurationException carrying the server's message.
            // The client is aborted once per failed call, so the abort count is one after
            // GetCAD_Summary and two after GetPatientDetails2.
            server.ErrorStatus = 500;
            var e = Assert.Throws<ComConfigurationException>(() => service.GetCAD_Summary(7));
            Assert.Equal("refused", e.Message);
            Assert.Equal(1, server.Aborts);
            Assert.Throws<ComConfigurationException>(() => service.GetPatientDetails2(7, "DOE", "JOHN", DateTime.Today, "", "D1"));
            Assert.Equal(2, server.Aborts);
        }
    }
}
