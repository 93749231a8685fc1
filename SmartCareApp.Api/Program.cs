using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Data;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Infrastructure;
using SmartCareApp.Api.Services;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

services.Configure<MedplumOptions>(builder.Configuration.GetSection(MedplumOptions.SectionName));
services.Configure<SmartOptions>(builder.Configuration.GetSection(SmartOptions.SectionName));
services.Configure<SchedulingOptions>(builder.Configuration.GetSection(SchedulingOptions.SectionName));

services.AddSingleton(TimeProvider.System);
services.AddSingleton<SmartSessionStore>();
services.AddSingleton<KeyedLock>();
services.AddSingleton<MedplumTokenProvider>();
services.AddSingleton<IMedplumTokenProvider, SessionAwareTokenProvider>();
services.AddHttpContextAccessor();

services.AddHttpClient(MedplumTokenProvider.HttpClientName, (sp, http) =>
    http.BaseAddress = sp.GetRequiredService<IOptions<MedplumOptions>>().Value.AuthBaseUri);
services.AddHttpClient<IFhirClient, MedplumFhirClient>((sp, http) =>
{
    var medplum = sp.GetRequiredService<IOptions<MedplumOptions>>().Value;
    http.BaseAddress = medplum.FhirBaseUri;
    http.Timeout = TimeSpan.FromSeconds(medplum.TimeoutSeconds);
});

services.AddValidatorsFromAssemblyContaining<Program>();
services.AddDbContext<AppDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("SmartCare")));
services.AddScoped<IAuditService, AuditService>();
services.AddScoped<WorkflowStore>();
services.AddScoped<FhirValidationService>();
services.AddScoped<DirectoryService>();
services.AddScoped<AppointmentService>();
services.AddScoped<EncounterService>();
services.AddScoped<ObservationService>();
services.AddScoped<FollowUpService>();

// Non-nullable strings in request bodies are not implicitly required, so a missing field reaches
// the FluentValidation validators and comes back as their OperationOutcome.
services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

var app = builder.Build();

// The tables are created at start, best effort like every WorkflowStore write: without a
// database the API logs a warning and still serves.
using (var scope = app.Services.CreateScope())
{
    try
    {
        await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync();
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning("PostgreSQL is not reachable ({Error}); workflow and audit rows will not be stored", ex.GetBaseException().Message);
    }
}

app.UseMiddleware<CorrelationIdMiddleware>();
app.UseMiddleware<AppExceptionMiddleware>();
app.MapControllers();
app.Run();

/// <summary>The entry point, public so that tests can host the application.</summary>
public partial class Program;
