/*
 * OWIN startup that serves SignalR to callers from any origin.
 */
using EMSWindowsService;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Owin;

namespace EMSWindowsService
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
           
            // CORS comes before MapSignalR so that SignalR requests pass through it.
            app.UseCors(CorsOptions.AllowAll);
            app.MapSignalR();
        }
    }
}
