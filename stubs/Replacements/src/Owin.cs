// Replacement for Owin, Microsoft.Owin.Hosting (WebApp) and Microsoft.Owin.Cors, written for this project's callers (Startup, WebApp.Start).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace Owin
{
    /// <summary>
    /// Only Properties is declared here, whereas the Owin IAppBuilder interface also has Use, Build
    /// and New for assembling a middleware pipeline.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            // This only stores the options under a property key; the Microsoft.Owin.Cors extension
            // also adds CORS middleware that answers preflight requests.
            app.Properties["cors.Options"] = options;
            return app;
        }
    }

    public static class OwinExtensions
    {
        /// <summary>Serves every Hub of the loaded assemblies at /signalr.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            // This only records the path in Properties; the SignalR extension itself adds the hub
            // middleware to the OWIN pipeline.
            app.Properties["signalr.Path"] = "/signalr";
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    /// <summary>Names the startup class of an assembly for WebApp.Start(url).</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) { StartupType = startupType; }
        public Type StartupType { get; }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll => new CorsOptions { AllowAnyOrigin = true };
        public bool AllowAnyOrigin { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Runs the Startup class (found by convention) and serves the app at url until disposed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IDisposable Start(string url)
        {
            return Start(url, FindStartup(Assembly.GetCallingAssembly()));
        }

        public static IDisposable Start<TStartup>(string url)
        {
            return Start(url, typeof(TStartup));
        }

        private static IDisposable Start(string url, Type startup)
        {
            var app = new AppBuilder();
            var configure = startup.GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                ?? throw new MissingMethodException(startup.FullName, "Configuration");
            configure.Invoke(configure.IsStatic ? null : Activator.CreateInstance(startup), new object[] { app });
            return new HubServer(url, app.Properties);
        }

        private static Type FindStartup(Assembly caller)
        {
            var assemblies = new[] { caller, Assembly.GetEntryAssembly() }
                .Concat(AppDomain.CurrentDomain.GetAssemblies()).Where(a => a != null && !a.IsDynamic).Distinct();
            foreach (var asm in assemblies)
            {
                var attr = asm.GetCustomAttribute<Microsoft.Owin.OwinStartupAttribute>();
                if (attr != null) return attr.StartupType;
                var named = HubServer.TypesOf(asm).Where(t => t.IsPublic && t.Name == "Startup"
                    && t.GetMethod("Configuration", new[] { typeof(IAppBuilder) }) != null)
                    .OrderBy(t => t.Namespace == asm.GetName().Name ? 0 : 1).FirstOrDefault();
                if (named != null) return named;
            }
            throw new EntryPointNotFoundException("No Startup class with Configuration(IAppBuilder) was found.");
        }

        private sealed class AppBuilder : IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }
    }
}
