using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Controllers;
using Jalvoto.Core6.Sso.Options;
using Jalvoto.Core6.Sso.Services;
using Jalvoto.Core6.Sso.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalvoto.Core6.Sso.Extensions;

public static class SsoServiceExtensions
{
    /// <summary>
    /// Ajoute les services SSO à la collection de services
    /// </summary>
    /// <param name="services">Collection de services</param>
    /// <param name="ssoUserAuth">Registrement de l'interface ISsoUserAuth</param>
    /// <param name="configuration">Configuration de l'application</param>
    /// <param name="sectionName">Nom de la section de configuration (par défaut: "Sso")</param>
    /// <returns>Collection de services</returns>
    
    public static IServiceCollection AddSsoServices(this IServiceCollection services,
        Func<IServiceProvider, ISsoUserAuth> ssoUserAuth,
        IConfiguration configuration,
        string sectionName = "Sso")
    {
        var settings = new SsoSettings();
        // Missing keys keep the defaults of SsoSettings.
        configuration.GetSection(sectionName).Bind(settings);

        AddSsoServices(services, settings, ssoUserAuth);
        return services;
    }

    public static IServiceCollection AddSsoServices(this IServiceCollection services, 
        SsoSettings settings,
        Func<IServiceProvider, ISsoUserAuth> ssoUserAuth)
    {
        
        // Ajouter les services nécessaires pour l'authentification
        services.AddMemoryCache();
        services.AddHttpClient();
        services.AddHttpContextAccessor();

        // Temporary logger used only while validating settings at registration time, before the
        // app's own logging exists; it is disposed when this method returns.
        using var loggerFactory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Information));

        var logger = loggerFactory.CreateLogger(typeof(SsoOptionsBuilder));

        // Settings are built and validated once, here at registration; the result is copied into
        // SsoOptions below.
        var opts = SsoOptionsBuilder.BuildAndValidate(settings, logger);
        
        // Enregistrer la configuration
        services.Configure<SsoOptions>(options =>
        {
            options.Enabled = opts.Enabled;
            options.DefaultAppTenantId = opts.DefaultAppTenantId;
            options.Tenants = opts.Tenants;
        });

        // Enregistrer les services
        services.AddSingleton<ITenantResolver, TenantResolver>();
        services.AddSingleton<ISsoProviderFactory, SsoProviderFactory>();

        // ISsoUserAuth is resolved per request scope through the caller's factory.
        services.AddScoped(ssoUserAuth);

        return services;
    }

    /// <summary>
    /// Ajoute les contrôleurs SSO 
    /// </summary>
    /// <param name="mvcBuilder">Collection de services</param>
    /// <returns>Collection de services</returns>
    public static IMvcBuilder AddSsoControllers(this IMvcBuilder mvcBuilder)
    {
        // Makes the SSO controllers in this assembly discoverable by MVC routing.
        mvcBuilder.AddApplicationPart(typeof(SsoController).Assembly);
        return mvcBuilder;
    }

}
