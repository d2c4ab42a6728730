using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using NPOI.XSSF.UserModel;

namespace RenneVel.GeneralLedger.Tests;

/// <summary>
/// Starts the real host (all modules as Program joins them) on a fresh PostgreSQL test database.
/// The server is the local one that .ci/run sets up; GL_TEST_DB overrides its connection string.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("GL_TEST_DB")
        ?? "Host=localhost;Port=5432;Database=GeneralLedger_Test;Username=postgres;Password=postgres";

    public static readonly Guid HeadOfficeBranchId = Guid.Parse("3a0f0000-0000-0000-0000-0000000000b1");

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Npgsql reads this switch once, on its first use: set it as the host's EF Core module does.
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
        Environment.SetEnvironmentVariable("Settings__GeneralLedger.PeriodLockBeforeDate", "2020-01-01");
        Environment.SetEnvironmentVariable("Settings__GeneralLedger.HeadOfficeBranchId", HeadOfficeBranchId.ToString());
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public async Task DisposeAsync() => await Factory.DisposeAsync();

    /// <summary>Sends a request that the service refuses; returns the status code and the body.</summary>
    public async Task<(int Status, string Body)> SendRefusedAsync(HttpMethod method, string url, object body)
    {
        using var response = await Client.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) });
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Posts an .xlsx workbook as the multipart field "file", with the given form fields beside it.</summary>
    public async Task<JsonNode> UploadAsync(string url, byte[] workbook, params (string Name, string Value)[] fields)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(workbook);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(file, "file", "upload.xlsx");
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        using var response = await Client.PostAsync(url, form);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>Posts to a download action and reads the .xlsx workbook it returns.</summary>
    public async Task<XSSFWorkbook> DownloadAsync(string url)
    {
        using var response = await Client.PostAsync(url, null);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode}");
        return new XSSFWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
    }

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
