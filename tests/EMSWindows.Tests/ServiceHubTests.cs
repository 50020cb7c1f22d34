/*
 * Starts the service's OWIN Startup on a loopback port, joins two SignalR clients to MyHub, and
 * checks that a HubService one client sends through SendServiceIDFromWPF reaches the other
 * client's ReceiveServiceIDFromWPF handler, and that the sender's connection ID is recorded.
 */
using System;
using System.Threading.Tasks;
using EMSWindowsPropertyLayer;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Hosting;
using Xunit;

// The service worlds start whole programs; one class at a time keeps the machine's load and ports apart.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EMSWindows.Tests
{
    public class ServiceHubTests
    {
        [Fact]
        public void MyHubRebroadcastsWhatTheMobileAppSendsToEveryClient()
        {
            using (WebApp.Start<EMSWindowsService.Startup>("http://localhost:8095/"))
            using (var app = new HubConnection("http://localhost:8095/"))
            using (var service = new HubConnection("http://localhost:8095/"))
            {
                // The handler runs on a client callback thread and hands the message to the test
                // through this; TrySetResult ignores any later duplicate.
                var received = new TaskCompletionSource<HubService>();
                IHubProxy appHub = app.CreateHubProxy("MyHub");
                IHubProxy serviceHub = service.CreateHubProxy("MyHub");
                // The handler is registered before Start, so the broadcast cannot arrive before
                // anything listens for it.
                serviceHub.On<HubService>("ReceiveServiceIDFromWPF", h => received.TrySetResult(h));
                app.Start().Wait();
                service.Start().Wait();

                appHub.Invoke("SendServiceIDFromWPF", new HubService { ServiceId = "5", Response = "SERVICEID" }).Wait();

                // This waits for at most ten seconds, so a lost broadcast fails the test instead
                // of hanging it.
                Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal("5", received.Task.Result.ServiceId);
                Assert.Contains(app.ConnectionId, EMSWindowsService.ClientConnected.ConnectionIDs);
            }
        }
    }
}
