// 示例：一个通过本库接入 Microbridge 的微服务
using Welverel.Microbridge.Extensions.Services;

var builder = WebApplication.CreateBuilder(args);
// The "Microbridge" section is bound into the options; its Url becomes the HttpClient base address
// when the client is created, so it must be an absolute URI.
builder.Services.AddMicrobridgeService(options => builder.Configuration.GetSection("Microbridge").Bind(options));
var app = builder.Build();

// 每个请求都须带有效的 Microbridge 签名
app.Use(async (context, next) =>
{
	// The check runs before every mapped endpoint and yields a flag plus a message; the message
	// becomes the body of the 401 response.
	var (authorized, message) = context.RequestServices.GetRequiredService<IMicrobridgeService>().IsMicrobridgeAuthorization(context);
	if (authorized)
	{
		await next();
		// Returning here keeps an authorized request from falling through to the 401 branch.
		return;
	}
	context.Response.StatusCode = StatusCodes.Status401Unauthorized;
	await context.Response.WriteAsync(message);
});

// Each route passes its route value and the request's cancellation token straight to the service,
// whose result is written as JSON.
app.MapGet("/services/{id}", (string id, IMicrobridgeService bridge, CancellationToken token) => bridge.GetServiceByIDAsync(id, token));
app.MapGet("/services/no/{no}", (string no, IMicrobridgeService bridge, CancellationToken token) => bridge.GetServiceByNoAsync(no, token));
app.MapGet("/properties/{id}", (string id, IMicrobridgeService bridge, CancellationToken token) => bridge.GetPropertyByIDAsync(id, token));
app.MapGet("/services/{id}/properties", (string id, IMicrobridgeService bridge, CancellationToken token) => bridge.GetPropertyByServicIDAsync(id, token));
app.MapGet("/addresses/{id}", (string id, IMicrobridgeService bridge, CancellationToken token) => bridge.GetAddressByIDAsync(id, token));
app.MapGet("/services/{id}/addresses", (string id, IMicrobridgeService bridge, CancellationToken token) => bridge.GetAddressByMicroServiceIDAsync(id, token));

app.Run();
