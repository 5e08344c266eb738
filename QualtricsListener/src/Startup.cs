using QualtricsListener.Models;
using QualtricsListener.Helpers;
using QualtricsListener.Services;
using QualtricsListener.Services.v1;
using Microsoft.AspNetCore.Authentication;
using Serilog;

namespace QualtricsListener
{
    /// <summary>
    /// Registers services and builds the request pipeline.
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // add services to DI container
            services.Configure<AppSettings>(Configuration.GetSection("AppSettings"));
            services.AddHttpContextAccessor();
            // Singletons are shared by all requests, so these services must not keep per-request
            // state.
            services.AddSingleton<IDBAccess, DBAccess>();
            services.AddSingleton<IAppUserSvc, AppUserSvc>();
            // Scoped because claims transformation runs once per request.
            services.AddScoped<IClaimsTransformation, ClaimsTransformerSvc>();
            services.AddSingleton<IQualtricsLicenseSvc, QualtricsLicenseSvc>();
            services.AddScoped<IQualtricsSvc, QualtricsSvc>();
            services.AddScoped<IQualtricsLicenseServerSvc, QualtricsLicenseServerSvc>();

            services.AddControllers();

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Middleware runs in the order added, so redirects and static files are handled before
            // the logging context is pushed.
            app.UseHsts();
            app.UseHttpsRedirection();
            app.UseStaticFiles();
            app.UseRouting();

            // custom middleware for Log Context
            app.UseMiddleware<LogContextMiddleware>();

            // custom middleware for exceptions
            app.UseMiddleware<ExceptionMiddleware>();

            //Add Serilog
            app.UseSerilogRequestLogging();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // The fallback serves index.html for any route no controller matched.
            app.UseEndpoints(endpoints => 
            {
                endpoints.MapFallbackToFile("/index.html");
            });
        }
    }
}
