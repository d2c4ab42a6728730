/*
 * Builds the web host on Autofac from the module tree of GeneralLedgerHttpApiHostModule,
 * initializes every module, then serves requests.
 */
using RenneVel.GeneralLedger;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseAutofac();
await builder.AddApplicationAsync<GeneralLedgerHttpApiHostModule>();
var app = builder.Build();
await app.InitializeApplicationAsync();
await app.RunAsync();

public partial class Program;
