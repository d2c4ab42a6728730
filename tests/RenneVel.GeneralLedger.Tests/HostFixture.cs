using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace RenneVel.GeneralLedger.Tests;

/// <summary>
/// Starts the real host (all modules as Program joins them) on a fresh PostgreSQL test database.
/// The server is the local one that .ci/run sets up; GL_TEST_DB overrides its connection string.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("GL_TEST_DB")
        ?? "Host=localhost;Port=5432;Database=GeneralLedger_Test;Username=postgres;Password=postgres";

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Npgsql reads this switch once, at its first use: the host sets it before that, and so must the drop below.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        var database = builder.Database!;
        builder.Database = "postgres";
        await using (var connection = new NpgsqlConnection(builder.ConnectionString))
        {
            await connection.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }

        Environment.SetEnvironmentVariable("ConnectionStrings__Default", ConnectionString);
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public async Task DisposeAsync() => await Factory.DisposeAsync();

    public async Task<JsonNode> SendAsync(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        return string.IsNullOrEmpty(text) ? new JsonObject() : JsonNode.Parse(text)!;
    }
}

[CollectionDefinition(nameof(HostCollection))]
public class HostCollection : ICollectionFixture<HostFixture>;
