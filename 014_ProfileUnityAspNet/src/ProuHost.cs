/*
 * Builds, starts and stops the ASP.NET Core web host on top of the static Ninject kernel, which
 * must be assigned before Run is called. Run first does one-time startup work: it clears the temp
 * folder, starts the log rotation timer, configures the Azure Graph services and initializes
 * auditing and message queuing. It then registers MVC, JSON, session, antiforgery, JWT bearer
 * authentication, SAML and optional Swagger, and configures Kestrel for HTTPS. On each TLS
 * handshake Kestrel takes the server certificate from the certificate manager and can optionally
 * validate client certificates. The static App field is shared by Run and Stop: it blocks a second
 * start and is cleared when the host is stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ComponentSpace.Saml2;
using ComponentSpace.Saml2.Metadata.Import;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi;
using Ninject;
using Ninject.Infrastructure;
using Ninject.Syntax;
using Ninject.Web.AspNetCore;
using ProfileUnity.AspNet.AspNetCustomization.Binder;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.AspNetCustomization.Converter;
using ProfileUnity.AspNet.AspNetCustomization.MiddleWare;
using ProfileUnity.AspNet.Controllers;
using ProfileUnity.AspNet.Manager;
using ProfileUnity.AspNet.Util;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ProfileUnity.AspNet;

public partial class ProuHost
{
    /// <summary>
    /// Ninject DI container used to resolve application services.
    /// </summary>
    public static AspNetCoreKernel Kernel { get; set; }

    /// <summary>
    /// Non-null once Run has built the app, which makes a later Run return early; Stop resets it to
    /// null so Run can build a fresh host.
    /// </summary>
    private static WebApplication App { get; set; }
    /// <summary>
    /// Resolved lazily on the first TLS handshake and reused afterwards; the certificate itself is
    /// read from CurrentCertificate on every handshake, so a replaced certificate is served to new
    /// connections without rebuilding the host.
    /// </summary>
    private static ICertificateManager _cachedCertificateManager;

    public static void Stop(bool restartNtService = false)
    {
        // With the default false the call is a no-op and the host keeps running; only a restart
        // request stops and disposes the app.
        if (restartNtService == false) return;

        var logManager = Kernel?.Get<ILogManager>();
        logManager?.Debug("ProuHost.Stop called");
        if (App != null)
        {
            try
            {
                logManager?.Debug("ProuHost.Stop App.StopAsync()");
                // The host is stopped before it is disposed, and both steps block synchronously
                // because Stop returns void.
                App.StopAsync().GetAwaiter().GetResult();
                logManager?.Debug("ProuHost.Stop App.DisposeAsync()");
                App.DisposeAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                logManager?.Warn(
                    $"Error stopping application: {e.GetType().Name} {e.Message} {e} {e.InnerException}");
            }
            finally
            {
                // Cleared in finally even when stopping or disposing threw, so the App != null
                // guard in Run cannot keep a later start from happening.
                App = null;
                logManager?.Debug("ProuHost.Stop finished");
            }
        }
    }

    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; InvokeLogRotation compares against it only until the
    /// first rotation has happened.
    /// </summary>
    private static readonly long MAX_LOG_FILE_SIZE = 5 * 1024 * 1024; // 5MB

    /// <summary>
    /// HasClientAuthenticationEku compares this value against each OID in every enhanced key usage
    /// extension of a client certificate.
    /// </summary>
    private static readonly string ClientAuthenticationEkuOid = "1.3.6.1.5.5.7.3.2";

    public static void Run(string[] args, uint port, bool enableSwagger)
    {
        var logManager = Kernel?.Get<ILogManager>();
        logManager?.Debug("ProuHost.Run called");
        // The log manager lookup above uses ?. and tolerates a null kernel, but nothing past this
        // line does.
        if (Kernel == null) throw new ArgumentNullException("ProuHost.Kernel was null when Run was called");
        // A second call while the host exists does nothing, so startup work and host building
        // happen once per Stop/Run cycle.
        if (App != null) return;
        MiscInitialization(Kernel);

        // Ensure .NET Core can use code page encoding (Windows-1252, etc.)
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Picks a content root that contains wwwroot, so views and static files resolve both from
        // the deployed folder and from a development build folder.
        var contentRootPath = GetContentRootPath("ProfileUnity.AspNet");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRootPath
        });

        builder.Services.AddControllersWithViews(options =>
            {
                // Inserted at index 0 because MVC uses the first provider that returns a binder,
                // so this provider takes precedence over the built-in ones.
                options.ModelBinderProviders.Insert(0, new QueryStringBooleanModelBinderProvider());
                // A global AuthorizeFilter makes every controller action require authorization
                // unless the action or controller allows anonymous access.
                options.Filters.Add(new Microsoft.AspNetCore.Mvc.Authorization.AuthorizeFilter());
            })
            .AddApplicationPart(typeof(LoginController).Assembly)
            .AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.Converters.Add(new MicrosoftJsonDateFormatConverter());
                options.JsonSerializerOptions.Converters.Add(new EnumStringNumberConverterFactory());
                options.JsonSerializerOptions.Converters.Add(new StringToBoolJsonConverter());
                options.JsonSerializerOptions.Converters.Add(new PulseSummaryJsonConverter());
                // IgnoreCycles writes null for an object that is already being serialized higher
                // up the graph, rather than throwing on a cyclic reference.
                options.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles;
                // Don't use camelCase conversion as the client expects properties as-is
                options.JsonSerializerOptions.PropertyNamingPolicy = null;
            });

        // Session data lives in process memory, so it is lost whenever the host is stopped or the
        // process restarts.
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddSession(options =>
        {
            // The seven-day idle timeout restarts with each request that uses the session.
            options.IdleTimeout = TimeSpan.FromDays(7);
            options.Cookie.HttpOnly = true; // Session cookies should be HTTP-only for security
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always; // Require HTTPS for session cookies
            options.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax; // Allow cross-site navigation while complementing CSRF protection
            options.Cookie.IsEssential = false;
        });

        builder.Services.AddAntiforgery(options =>
        {
            options.HeaderName = "X-CSRF-TOKEN";
            options.Cookie.Name = "X-CSRF-COOKIE";
            options.Cookie.HttpOnly = false; // Double-submit cookie must be JS-readable for reliable token flow
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            // With Strict, the browser sends the antiforgery cookie only on same-site requests.
            options.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict;
        });

        var config = builder.Configuration;
        // Makes "Bearer" the default scheme, so UseAuthentication runs the JWT handler on every
        // request.
        var auth = builder.Services.AddAuthentication("Bearer");
        auth.AddJwtBearer(options =>
        {
            options.RequireHttpsMetadata = false; // Send the JWT even if not https
            // Stores the validated raw token in the authentication properties, where later code
            // can read it back.
            options.SaveToken = true;
            // The signing key is looked up for each token, with the user manager resolved from the
            // kernel on every call. Issuer and audience are ignored. With a zero clock skew, a
            // token whose exp is 12:00:00 is rejected at 12:00:01 instead of about five minutes
            // later under the default skew.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeyResolver = (token, _, _, _) => IssuerSigningKeyResolver(token,
                    Kernel?.Get<IUserManager>(), logManager),
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero
            };
            // Read the JWT from the auth cookie when present
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // When the auth cookie is present its value replaces any Authorization header;
                    // when it is absent, context.Token stays unset and the handler reads the
                    // header instead.
                    if (context.Request.Cookies.ContainsKey(ApiControllerBase.AuthCookieName))
                        context.Token = context.Request.Cookies[ApiControllerBase.AuthCookieName];

                    return Task.CompletedTask;
                },
                OnForbidden = context =>
                {
                    // Only logs the denial; returning a completed task leaves the normal 403
                    // response in place.
                    logManager?.Warn($"Authorization denied: {context.Request.Method} {context.Request.Path} for user '{context.HttpContext.User?.Identity?.Name}'");
                    return Task.CompletedTask;
                }
            };
        });

        // Both AddAuthorization calls configure the same options, so the second call adds the
        // fallback policy without removing AdminOnly.
        builder.Services.AddAuthorization(options =>
            options.AddPolicy("AdminOnly", policy => { policy.RequireRole("admin"); })
        );

        // IMPORTANT: Explicitly require authentication on all endpoints UNLESS [AllowAnonymous] is specifically applied
        builder.Services.AddAuthorization(options =>
            options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build()
        );


        builder.Services.AddTransient<ICertificateImporter, CertificateStringImporter>();
        // SAML configuration is supplied by SamlConfigurationManager rather than read from static
        // application settings.
        builder.Services.AddSaml().AddConfigurationResolver<SamlConfigurationManager>();

        if (enableSwagger)
        {
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen(options =>
            {
                options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = SecuritySchemeType.Http,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    In = ParameterLocation.Header
                });
                options.AddSecurityRequirement(document => new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("Bearer", null)] = []
                });
                // Using full type names as schema ids keeps two types with the same short name in
                // different namespaces from colliding in the OpenAPI document.
                options.CustomSchemaIds(type => type.FullName);
            });
        }

        // The kernel becomes the application's service provider, so services registered on
        // builder.Services and kernel bindings resolve from one container.
        builder.Host.UseServiceProviderFactory(new NinjectServiceProviderFactory(Kernel));

        builder.WebHost.ConfigureKestrel((context, serverOptions) =>
        {
            // Read once while Kestrel is being configured. If reading the setting throws, the
            // error is logged and client certificates stay off; changing the setting later takes
            // effect only after the host is rebuilt.
            var enforceClientCertificate = false;
            try
            {
                enforceClientCertificate = Kernel?.Get<IWebProuSettings>()?.EnforceClientCertificate == true;
            }
            catch (Exception ex)
            {
                logManager?.Warn(ex, "Unable to read EnforceClientCertificate during Kestrel configuration.");
            }

            serverOptions.ListenAnyIP((int)port, listenOptions =>
            {
                listenOptions.UseHttps(httpsOptions =>
                {
                    if (enforceClientCertificate)
                    {
                        // AllowCertificate asks the client for a certificate without demanding
                        // one; a certificate that is presented must pass
                        // ValidateClientCertificateForTls, otherwise the handshake fails.
                        httpsOptions.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                        httpsOptions.ClientCertificateValidation = (certificate, chain, errors) =>
                            ValidateClientCertificateForTls(logManager, certificate, chain, errors);
                        logManager?.Info("Kestrel configured to request client certificates.");
                    }
                    else
                    {
                        httpsOptions.ClientCertificateMode = ClientCertificateMode.NoCertificate;
                    }

                    // Called on every TLS handshake; the requested host name is not used, so every
                    // client gets the same current certificate.
                    httpsOptions.ServerCertificateSelector = (connectionContext, name) =>
                    {
                        try
                        {
                            // Use cached certificate manager or get it from Ninject container
                            if (_cachedCertificateManager == null)
                                _cachedCertificateManager = Kernel?.Get<ICertificateManager>();

                            // Throwing here aborts that connection's handshake; the catch below
                            // logs the failure and rethrows it unchanged.
                            if (_cachedCertificateManager == null)
                            {
                                logManager?.Error("Certificate manager not available for HTTPS connection");
                                throw new InvalidOperationException("Certificate manager not available for HTTPS connection");
                            }

                            var cert = _cachedCertificateManager.CurrentCertificate;

                            if (cert == null)
                            {
                                logManager?.Error("No certificate available for HTTPS connection");
                                throw new InvalidOperationException("Certificate required for HTTPS connection");
                            }

                            return cert;
                        }
                        catch (Exception ex)
                        {
                            logManager?.Error(ex, $"Failed to get certificate for HTTPS connection: {ex.Message}");
                            throw;
                        }
                    };
                });
            });
        });

        logManager?.Debug("ProuHost.Run calling builder.Build");
        // Service registration ends here; every call below adds a request pipeline stage, and
        // stages run in the order they are added.
        App = builder.Build();

        // Add middleware to force no-cache headers for all responses
        App.Use(async (context, next) =>
        {
            // Headers are set before next() runs, because they must be in place before the
            // response begins to be written.
            context.Response.Headers[HeaderNames.CacheControl] = new[] { "no-cache", "no-store" };
            context.Response.Headers[HeaderNames.Pragma] = new[] { "no-cache" };
            context.Response.Headers[HeaderNames.XContentTypeOptions] = new[] { "nosniff" };
            context.Response.Headers[HeaderNames.Server] = new[] { "" };
            context.Response.Headers[HeaderNames.XFrameOptions] = new[] { "sameorigin" };
            // 31536000 seconds is 365 days × 86,400 seconds.
            context.Response.Headers[HeaderNames.StrictTransportSecurity] = new[] { "max-age=31536000", "includeSubDomains" };

            await next();
        });

        App.UseHttpsRedirection();

        // This stage runs before routing, authentication and authorization, so files under wwwroot
        // are served without a login and get these headers through OnPrepareResponse.
        App.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                ctx.Context.Response.Headers[HeaderNames.XContentTypeOptions] = new[] { "nosniff" };
                ctx.Context.Response.Headers[HeaderNames.Server] = new[] { "" };
                ctx.Context.Response.Headers[HeaderNames.XFrameOptions] = new[] { "sameorigin" };
                ctx.Context.Response.Headers[HeaderNames.StrictTransportSecurity] = new[] { "max-age=31536000", "includeSubDomains" };
            }
        });

        App.UseStaticFiles();

        if (enableSwagger)
        {
            App.UseSwagger();
            App.UseSwaggerUI();
        }

        // Routing must come first so that authorization can see the matched endpoint's metadata,
        // such as AllowAnonymous or the AdminOnly policy.
        App.UseRouting();
        App.UseAuthentication();
        // The certificate pre-auth runs on the authenticated user and before authorization, whose
        // fallback policy would otherwise refuse a request that carries only a certificate.
        App.UseMiddleware<ClientCertificatePreAuthMiddleware>();
        App.UseAuthorization();

        // Serve StaticResources directory as files without controller
        var staticResourcesPath = Path.Combine(builder.Environment.ContentRootPath, "StaticResources");
        // Added after UseAuthorization, so the fallback policy requires an authenticated user for
        // these files, unlike the wwwroot files served earlier.
        App.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(staticResourcesPath),
            RequestPath = "/StaticResources"
        });

        // Session middleware must be placed after authentication but before mapping controllers
        App.UseSession();

        App.MapControllers();

        App.UseHsts();
        App.UseMiddleware<JwtRefreshMiddleware>();
        App.UseMiddleware<CsrfMiddleware>();
        App.UseMiddleware<ApiLoggingMiddleware>();
        App.UseMiddleware<RouteHandlerMiddleware>();
        App.UseMiddleware<ExceptionHandlingMiddleWare>();

        // Not awaited, so Run returns while the server keeps running in the background; Stop
        // reaches it through App.
        App.RunAsync();

        logManager?.Debug("ProuHost.Run finished");
    }




    /// <summary>
    /// Uses the executable folder when it contains wwwroot. Otherwise it tries the project folder
    /// two, three and four levels up. For example, from X/ProfileUnity.AspNet/bin/Debug/net8.0/ the
    /// four-level candidate resolves to X/ProfileUnity.AspNet. If no candidate has wwwroot, the
    /// executable folder is returned unchanged.
    /// </summary>
    private static string GetContentRootPath(string projectName)
    {
        // Get the directory containing the executable
        var execPath = AppContext.BaseDirectory;

        // Check if we're in a development environment by looking for the project directory pattern
        if (!Directory.Exists(Path.Combine(execPath, "wwwroot")))
        {
            // Try common development paths relative to the executable
            var possibleDevPaths = new[]
            {
                Path.GetFullPath(Path.Combine(execPath, "../../" + projectName)),
                Path.GetFullPath(Path.Combine(execPath, "../../../" + projectName)),
                Path.GetFullPath(Path.Combine(execPath, "../../../../" + projectName))
            };

            foreach (var devPath in possibleDevPaths)
            {
                if (Directory.Exists(Path.Combine(devPath, "wwwroot")))
                {
                    execPath = devPath;
                    Console.WriteLine($"Development mode - using project directory: {devPath}");
                    break;
                }
            }
        }
        else
        {
            Console.WriteLine($"Production mode - using executable directory: {execPath}");
        }

        return execPath;
    }

    /// <summary>
    /// Checks run in order, and the first failure rejects the certificate and logs why: a missing
    /// certificate, TLS policy errors, a missing client-authentication EKU, and then a chain
    /// rebuilt with online revocation checking.
    /// </summary>
    private static bool ValidateClientCertificateForTls(ILogManager logManager, X509Certificate2 certificate,
        X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        if (certificate == null)
        {
            logManager?.Warn("Client certificate rejected at TLS layer: no certificate provided.");
            return false;
        }

        // Only RemoteCertificateNotAvailable is masked out. Any other flag, for example
        // RemoteCertificateChainErrors, rejects the certificate before the chain is rebuilt.
        if ((sslPolicyErrors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) != System.Net.Security.SslPolicyErrors.None)
        {
            logManager?.Warn("Client certificate rejected at TLS layer due to policy errors: {0}.", sslPolicyErrors);
            return false;
        }

        if (!HasClientAuthenticationEku(certificate))
        {
            logManager?.Warn("Client certificate rejected at TLS layer: missing Client Authentication EKU.");
            return false;
        }

        // A chain passed in by the caller is reused and has its policy overwritten, but only a
        // chain created here is disposed, in the finally block.
        var ownsChain = chain == null;
        var chainToValidate = chain ?? new X509Chain();

        try
        {
            // Revocation is checked online for every element up to the root, so an unreachable
            // revocation source leaves an unknown status, which makes the checks below reject the
            // certificate.
            chainToValidate.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chainToValidate.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chainToValidate.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            var isValid = chainToValidate.Build(certificate);

            if (!isValid)
            {
                var chainStatus = string.Join(", ", chainToValidate.ChainStatus.Select(status => status.Status.ToString()));
                logManager?.Warn("Client certificate rejected at TLS layer due to chain validation failure: {0}.", chainStatus);
                return false;
            }

            // Any status other than NoError rejects the certificate, even when Build returned
            // true.
            var hasErrors = chainToValidate.ChainStatus.Any(status => status.Status != X509ChainStatusFlags.NoError);

            if (hasErrors)
            {
                var chainStatus = string.Join(", ", chainToValidate.ChainStatus.Select(status => status.Status.ToString()));
                logManager?.Warn("Client certificate rejected at TLS layer due to chain status errors: {0}.", chainStatus);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception during validation rejects the certificate instead of being thrown into
            // the TLS handshake.
            logManager?.Warn(ex, "Client certificate rejected at TLS layer due to validation exception.");
            return false;
        }
        finally
        {
            if (ownsChain)
            {
                chainToValidate.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true as soon as any enhanced key usage extension lists the OID; a certificate
    /// without such an extension returns false.
    /// </summary>
    private static bool HasClientAuthenticationEku(X509Certificate2 certificate)
    {
        foreach (var extension in certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>())
        {
            if (extension.EnhancedKeyUsages.OfType<System.Security.Cryptography.Oid>().Any(oid => oid.Value == ClientAuthenticationEkuOid))
            {
                return true;
            }
        }

        return false;
    }

    private static void MiscInitialization(IKernel kernel)
    {
        // With a null kernel every startup step is skipped.
        if (kernel == null) return;

        // Clear temp directory from previous run
        try
        {
            // Anything left in the temp folder from an earlier run is deleted recursively; a
            // failure is only logged, so startup continues.
            var tempDir = Path.Combine(EnvironmentUtility.ExecutableDirectory, "temp");
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }
        catch (Exception e)
        {
            kernel.Get<ILogManager>().Warn("Could not remove temporary directory: " + e.Message);
        }

        // Set up log rotation
        _logRotateTimer = new Timer(InvokeLogRotation, kernel, 0, -1);

        // Hook up init settings
        UpdateAzureGraph();
        // The audit and message-queue subscription managers are initialized here, before the web
        // host is built.
        kernel.Get<IAuditManager>().Initialize();
        kernel.Get<IMessageQueuingSubscriptionManager>().Initialize();

        // Warm Mapster for faster first mapping
        MapsterWarmup.Warmup(kernel);
    }

    /// <summary>
    /// Kept in a static field so the timer stays referenced and its callback can reschedule it.
    /// </summary>
    private static Timer _logRotateTimer;
    /// <summary>
    /// Becomes true at the first rotation and is never reset, which switches the logic from the
    /// size test to unconditional rotation.
    /// </summary>
    private static bool _startupLogChecked;

    /// <summary>
    /// Trace: if the log is 6 MB at startup, it is rotated and the flag is set, and every later run
    /// rotates regardless of size. If it is 3 MB, nothing rotates and the flag stays false, so the
    /// next run checks the size again.
    /// </summary>
    private static void InvokeLogRotation(object okernel)
    {
        if (okernel is not IKernel kernel) return;

        var logManager = kernel.Get<ILogManager>();
        var db = kernel.Get<IProuDatabaseManager>();
        try
        {
            var transLogFile = db.GetLogFilePath();
            if (File.Exists(transLogFile))
            {
                // Nothing is rotated or pruned when the log file does not exist, but the timer is
                // still rescheduled.
                var fi = new FileInfo(transLogFile);
                
                // Only rotate once at startup if over MAX_LOG_FILE_SIZE, then daily thereafter
                if (!_startupLogChecked && fi.Length >= MAX_LOG_FILE_SIZE)
                {
                    _startupLogChecked = true;
                    db.RotateLog();
                }
                else if (_startupLogChecked)
                {
                    // After startup check, do daily rotation regardless of size
                    db.RotateLog();
                }
                
                // Runs whether or not a rotation happened, with the log's folder, a pattern of the
                // log name followed by anything, the count 10 and the live log path.
                DirectoryUtility.KeepTheLatestFiles(fi.DirectoryName, fi.Name + "*", 10, transLogFile, s => logManager.Debug(s));
            }
        }
        catch (Exception e)
        {
            logManager.Warn(e, "Log rotation");
        }

        // Runs after both success and a caught failure. It sets a single due time at the next
        // local midnight, for example 9 h 30 min after a run at 14:30, and a period of -1 keeps
        // the timer one-shot.
        _logRotateTimer?.Change(DateTime.Today.AddDays(1) - DateTime.Now, TimeSpan.FromMilliseconds(-1));
    }

    /// <summary>
    /// Only the first app registration is used, and with no registrations the Graph services are
    /// left untouched. Without an argument the settings come from the key-value store under
    /// "azure-ad-settings".
    /// </summary>
    private static void UpdateAzureGraph(AzureADSettings azureADSettings = null)
    {
        // Update azure settings that are stored in our DB
        var graphApi = Kernel.Get<IAzureAppRegistration>();
        var graphExplorerAuthenticated = Kernel.Get<IGraphExplorerAuthenticated>();
        var graphExplorer = Kernel.Get<IGraphExplorer>();
        var keyManager = Kernel.Get<IKeyValueManager>();
        azureADSettings ??= keyManager.GetByKey<AzureADSettings>(null, "azure-ad-settings");

        if (azureADSettings?.AppRegistrations == null || !azureADSettings.AppRegistrations.Any()) return;

        var reg = azureADSettings.AppRegistrations.First();
        // The tenant name falls back to the tenant id here and for graphApi, while
        // graphExplorerAuthenticated below receives TenantName as stored, which may be null.
        graphExplorer.WithSettings(reg.TenantName ?? reg.TenantId, reg.TenantId, reg.ClientId, reg.ClientSecret);
        graphApi.WithTenantName(reg.TenantName ?? reg.TenantId);
        graphApi.WithTenantId(reg.TenantId);
        graphApi.WithClientId(reg.ClientId);
        graphApi.WithClientSecret(reg.ClientSecret);
        graphExplorerAuthenticated.TenantName = reg.TenantName;
        graphExplorerAuthenticated.TenantId = reg.TenantId;
        graphExplorerAuthenticated.ClientId = reg.ClientId;
        graphExplorerAuthenticated.ClientSecret = reg.ClientSecret;
    }
}
