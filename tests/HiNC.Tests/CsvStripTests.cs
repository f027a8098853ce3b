/*
 * Exercises the CSV strip endpoints against CSV files written into the fixture's Admin directory.
 * WriteCsv builds a file whose every value is known from its row index, so the schema, a bucketed
 * strip and a located row can be checked against exact numbers. GetCompleteAsync re-requests a
 * route while the service still reports that it is parsing the file. A config is stored and
 * removed for a file, and a relative path that climbs out of the root is refused.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The CSV strip over a CSV file under the Admin directory.</summary>
[Collection(WebServiceCollection.Name)]
public class CsvStripTests(WebServiceFixture web)
{
    /// <summary>
    /// Query fragment that names the root each request resolves relativePath against.
    /// </summary>
    private const string Root = "rootName=AdminDirectory";

    /// <summary>
    /// Writes a header line and then one line per row: time is i*0.5, feed cycles 100 to 109 and
    /// load is i*2, so row 3 is "1.5,103,6". The invariant culture keeps the decimal point a dot,
    /// where a comma would add a column. The bare name is returned because it is already the path
    /// relative to the Admin root.
    /// </summary>
    private string WriteCsv(string name, int rows)
    {
        var text = new StringBuilder("time,feed,load\n");
        for (int i = 0; i < rows; i++)
            text.Append(CultureInfo.InvariantCulture, $"{i * 0.5},{100 + i % 10},{i * 2}\n");
        File.WriteAllText(Path.Combine(web.AdminDirectory, name), text.ToString());
        return name;
    }

    private async Task<JsonElement> GetCompleteAsync(string route)
    {
        // Stops once "parsing" is absent or false, or when attempt reaches 51, so there are at
        // most 52 requests and about 5 s of delays; after that the last body is returned even if
        // it still says parsing.
        for (int attempt = 0; ; attempt++)
        {
            var body = await web.GetJsonAsync(route);
            if (!body.TryGetProperty("parsing", out var parsing) || !parsing.GetBoolean() || attempt > 50)
                return body;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task CsvFile_GivesItsSchemaABucketedStripAndALocatedRow()
    {
        var file = WriteCsv("run.csv", 1000);

        var schema = await web.GetJsonAsync($"/api/csv-strip/schema?{Root}&relativePath={file}");
        Assert.Equal(",", schema.GetProperty("delimiter").GetString());
        Assert.Equal(["time", "feed", "load"], schema.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("name").GetString()));

        // Column 0 is the x axis and columns 1 and 2 are feed and load; 10 buckets for 1000 rows
        // makes the strip bucketed.
        var strip = await GetCompleteAsync($"/api/csv-strip/strip?{Root}&relativePath={file}&xColumn=0&columns=1,2&buckets=10");
        Assert.Equal(1000, strip.GetProperty("rowCount").GetInt32());
        Assert.True(strip.GetProperty("isBucketed").GetBoolean());
        var load = strip.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("column").GetInt32() == 2);
        var mins = load.GetProperty("min").EnumerateArray().Select(v => v.GetDouble()).ToList();
        var maxs = load.GetProperty("max").EnumerateArray().Select(v => v.GetDouble()).ToList();
        // Load is i*2 over rows 0 to 999, so the smallest bucket minimum is 0 and the largest
        // maximum is 1998.
        Assert.Equal(0, mins.Min());
        Assert.Equal(1998, maxs.Max());
        Assert.All(mins.Zip(maxs), pair => Assert.True(pair.First <= pair.Second));

        var located = await GetCompleteAsync($"/api/csv-strip/locate?{Root}&relativePath={file}&row=10");
        Assert.Equal(10, located.GetProperty("row").GetInt32());
        Assert.Equal(11, located.GetProperty("line").GetInt32());
    }

    [Fact]
    public async Task CsvConfig_IsKeptBesideTheFileAndForgotten()
    {
        var file = WriteCsv("config.csv", 5);
        var put = await web.Client.PutAsJsonAsync("/api/csv-strip/config",
            new { rootName = "AdminDirectory", relativePath = file, config = new { chart = "load" } });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var read = await web.GetJsonAsync($"/api/csv-strip/config?{Root}&relativePath={file}");
        Assert.True(read.GetProperty("exists").GetBoolean());
        Assert.Equal("load", read.GetProperty("config").GetProperty("chart").GetString());

        Assert.Equal(HttpStatusCode.OK, (await web.Client.DeleteAsync($"/api/csv-strip/config?{Root}&relativePath={file}")).StatusCode);
        Assert.False((await web.GetJsonAsync($"/api/csv-strip/config?{Root}&relativePath={file}")).GetProperty("exists").GetBoolean());
    }

    [Fact]
    public async Task CsvPathOutsideTheRoot_IsRefused()
    {
        var outside = Path.Combine(web.RunDirectory, "outside.csv");
        File.WriteAllText(outside, "a,b\n1,2\n");
        var response = await web.Client.GetAsync($"/api/csv-strip/schema?{Root}&relativePath=../outside.csv");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(body.GetProperty("success").GetBoolean());
        // The refusal body must not echo the full run directory path.
        Assert.DoesNotContain(web.RunDirectory, body.ToString());
    }
}
