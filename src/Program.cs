/*
 * Starts the web server. Controllers try a raw string body reader first and use Newtonsoft JSON
 * with declared member names and enums as names. Three database contexts are registered as
 * singletons on the CommServe connection string. After the build, it applies the schema and sets
 * static state. It then wraps request handling so the app's own exceptions become status codes and
 * bodies, maps the controllers and runs.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers(options =>
{
    // With this, a request with no body binds a [FromBody] parameter to its default (null for a
    // string) instead of a model error.
    options.AllowEmptyInputInBodyModelBinding = true;
    // Index 0 puts it ahead of the JSON formatter, so a string parameter gets the body text rather
    // than a parsed JSON string.
    options.InputFormatters.Insert(0, new RawStringInputFormatter());
}).AddNewtonsoftJson(options =>
{
    // Member names go out as declared, with no camel casing.
    options.SerializerSettings.ContractResolver = new DefaultContractResolver();
    options.SerializerSettings.Converters.Add(new StringEnumConverter());
});

// The CommServe database, read by the database contexts.
string ConnectionString(IServiceProvider provider) => provider.GetRequiredService<IConfiguration>().GetConnectionString("CommServe");
// The connection string is read when each context is first resolved, and one instance serves every
// request.
builder.Services.AddSingleton<ICVIDAEntityDbContext>(provider => new CVIDAEntityDbContext(ConnectionString(provider)));
builder.Services.AddSingleton<ICVReplicationDbContext>(provider => new CVReplicationDbContext(ConnectionString(provider)));
builder.Services.AddSingleton<IVirtualizationDbContext>(provider => new VirtualizationDbContext(ConnectionString(provider)));

var app = builder.Build();
// Runs once at startup, before app.Run starts serving.
DbRows.ApplySchema(ConnectionString(app.Services));
WebSessionInfo.Accessor = app.Services.GetRequiredService<IHttpContextAccessor>();
// Keeps the existing value when CommServe:Url is not configured.
CVWebUtil.CommServeUrl = app.Configuration["CommServe:Url"] ?? CVWebUtil.CommServeUrl;

// The errors that the controllers and handlers throw become their HTTP answers.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception exception) when (exception is HandlerException || exception is ParameterException || exception is CVDBException)
    {
        var handlerException = exception as HandlerException;
        object data = handlerException?.ErrorData ?? (exception as CVDBException)?.ErrorData;
        // ParameterException is checked first and gives 400. Otherwise a HandlerException's own
        // code is used, else 500; for example, CVDBException.NotFound gives 500.
        context.Response.StatusCode = exception is ParameterException ? StatusCodes.Status400BadRequest : handlerException?.StatusCode ?? StatusCodes.Status500InternalServerError;
        if (data != null)
        {
            context.Response.ContentType = "application/json";
            // JsonConvert ignores the MVC settings, so the enum converter is passed again.
            await context.Response.WriteAsync(JsonConvert.SerializeObject(data, new StringEnumConverter()));
        }
        else
        {
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(exception.Message);
        }
    }
});
app.MapControllers();
app.Run();

public partial class Program { }

/// <summary>
/// Gives a [FromBody] string parameter the request body as it came, JSON or XML.
/// </summary>
internal class RawStringInputFormatter : InputFormatter
{
    public RawStringInputFormatter()
    {
        foreach (string type in new[] { "application/json", "application/xml", "text/xml", "text/plain" })
        {
            SupportedMediaTypes.Add(type);
        }
    }

    /// <summary>
    /// Only string parameters use this formatter; other models fall through to the JSON formatter.
    /// </summary>
    protected override bool CanReadType(Type type) => type == typeof(string);

    public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
    {
        using var reader = new StreamReader(context.HttpContext.Request.Body, Encoding.UTF8);
        return await InputFormatterResult.SuccessAsync(await reader.ReadToEndAsync());
    }
}
