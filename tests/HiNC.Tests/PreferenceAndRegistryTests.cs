/*
 * Drives the running web service over HTTP to check the object registry, the user preferences and
 * the present catalog. It also checks that preferences carry over from one service process to the
 * next. The first class shares one WebServiceFixture, so all its tests use the same client, admin
 * directory and run directory. The second class uses no fixture. It makes a fresh temporary folder
 * and starts a service in it twice, stopping the first before starting the second, so the second
 * run can only see what the first one wrote to disk.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace HiNC.Tests;

/// <summary>The object registry (api/ObjectManagement), the preferences (api/Preference) and the present catalog
/// (api/present-catalog), as a user reaches them through the web service.</summary>
[Collection(WebServiceCollection.Name)]
public class PreferenceAndRegistryTests(WebServiceFixture web)
{
    /// <summary>
    /// Posts with no body. If the status is not a success, the test fails with the response text as
    /// its message; otherwise the body is parsed as one XML element.
    /// </summary>
    private async Task<XElement> GetXmlAsync(string objectKey)
    {
        var response = await web.Client.PostAsync($"/api/ObjectManagement/GetXml?objectKey={objectKey}", null);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return XElement.Parse(text);
    }

    /// <summary>
    /// The admin path is escaped so that its separators and other reserved characters reach the
    /// service as a single query value.
    /// </summary>
    private string Admin => Uri.EscapeDataString(web.AdminDirectory);

    [Fact]
    public async Task RegistryObject_IsWrittenToAnXmlFileAndReadBackChanged()
    {
        // The order matters: apply XML under key prefs, save it to objects/prefs.xml in the admin
        // folder, change the file on disk, then load it under a new key. Reading back vi instead
        // of ja under fromFile shows that the file was read, not the in-memory prefs object.
        await web.PostAsync("/api/ObjectManagement/ApplyXml?objectKey=prefs",
            new { xmlText = "<UserConfig><LanguageCode>ja</LanguageCode><EnableFullControl>true</EnableFullControl></UserConfig>" });
        Assert.Equal("ja", (string?)(await GetXmlAsync("prefs")).Element("LanguageCode"));

        await web.PostAsync($"/api/ObjectManagement/SaveAs?objectKey=prefs&filePath=objects/prefs.xml&baseDirectory={Admin}");
        var file = Path.Combine(web.AdminDirectory, "objects", "prefs.xml");
        var written = XElement.Load(file);
        Assert.Equal("true", (string?)written.Element("EnableFullControl"));
        // Only the file is changed here, so LanguageCode in the saved XML now differs from the
        // registry's prefs object.
        written.Element("LanguageCode")!.Value = "vi";
        written.Save(file);

        var loaded = await web.PostAsync($"/api/ObjectManagement/Load?objectKey=fromFile&filePath=objects/prefs.xml&baseDirectory={Admin}");
        // Load answers with the loaded object's type, here UserConfig, the root element of the
        // file.
        Assert.Equal("UserConfig", loaded.GetProperty("type").GetString());
        var readBack = await GetXmlAsync("fromFile");
        Assert.Equal("vi", (string?)readBack.Element("LanguageCode"));
        // EnableFullControl was not touched on disk, so true here shows it survived both SaveAs
        // and Load.
        Assert.Equal("true", (string?)readBack.Element("EnableFullControl"));
    }

    [Fact]
    public async Task CopiedObject_IsTheSelectedItemAndPastesUnderAnotherKey()
    {
        // Copy answers with the object's XML as text. Paste takes only a target key, so the copied
        // object must be held by the service between the two calls. GetSelectedItem reports that
        // held item.
        await web.PostAsync("/api/ObjectManagement/ApplyXml?objectKey=source",
            new { xmlText = "<UserConfig><LanguageCode>zh-Hant</LanguageCode></UserConfig>" });
        var copied = await web.PostAsync("/api/ObjectManagement/Copy?objectKey=source");
        Assert.Equal("zh-Hant", (string?)XElement.Parse(copied.GetProperty("xmlText").GetString()!).Element("LanguageCode"));

        var selected = await web.GetJsonAsync("/api/ObjectManagement/GetSelectedItem");
        Assert.True(selected.GetProperty("hasSelectedItem").GetBoolean());
        Assert.True(selected.GetProperty("supportsXml").GetBoolean());

        await web.PostAsync("/api/ObjectManagement/Paste?objectKey=pasted");
        Assert.True((await web.GetJsonAsync("/api/ObjectManagement/SupportsXml?objectKey=pasted")).GetBoolean());
        Assert.Equal("zh-Hant", (string?)(await GetXmlAsync("pasted")).Element("LanguageCode"));
    }

    [Fact]
    public async Task Registry_RefusesUnknownKeysUnreadableXmlAndFilesOutsideTheRoots()
    {
        // An unknown key answers 404 both for the GET of SupportsXml and for the POST of GetXml.
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync("/api/ObjectManagement/SupportsXml?objectKey=none")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.PostAsync("/api/ObjectManagement/GetXml?objectKey=none", null)).StatusCode);

        // Both an element name the registry does not know and XML that is cut off answer 400. The
        // raw client is used because the status code is what is checked.
        var unknownElement = await web.Client.PostAsJsonAsync("/api/ObjectManagement/ApplyXml?objectKey=bad", new { xmlText = "<NoSuchThing/>" });
        Assert.Equal(HttpStatusCode.BadRequest, unknownElement.StatusCode);
        var notXml = await web.Client.PostAsJsonAsync("/api/ObjectManagement/ApplyXml?objectKey=bad", new { xmlText = "<UserConfig>" });
        Assert.Equal(HttpStatusCode.BadRequest, notXml.StatusCode);

        await web.PostAsync("/api/ObjectManagement/ApplyXml?objectKey=kept", new { xmlText = "<UserConfig/>" });
        // This folder lies under the run directory, not the admin directory. SaveAs is refused
        // with code PathOutsideRoots, and no file is created there.
        var outside = Uri.EscapeDataString(Path.Combine(web.RunDirectory, "outside"));
        var saved = await web.Client.PostAsync($"/api/ObjectManagement/SaveAs?objectKey=kept&filePath=kept.xml&baseDirectory={outside}", null);
        Assert.Equal(HttpStatusCode.BadRequest, saved.StatusCode);
        Assert.Equal("PathOutsideRoots", (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.False(File.Exists(Path.Combine(web.RunDirectory, "outside", "kept.xml")));
    }

    [Fact]
    public async Task PhysicsOptions_StayOffUnderTheRefusingLicence()
    {
        // Under the fixture's licence, a request to turn physics options on is answered with value
        // false and isLicensed false, and a later read still gives false.
        var set = await web.PostAsync("/api/Preference/show-physics-options", new { value = true });
        Assert.False(set.GetProperty("value").GetBoolean());
        Assert.False(set.GetProperty("isLicensed").GetBoolean());
        Assert.False((await web.GetJsonAsync("/api/Preference/show-physics-options")).GetProperty("value").GetBoolean());

        // The licence caps report no login, no step cap and zero lease steps left.
        var caps = await web.GetJsonAsync("/api/Preference/license-caps");
        Assert.False(caps.GetProperty("isLoggedIn").GetBoolean());
        Assert.False(caps.GetProperty("hasStepCap").GetBoolean());
        Assert.Equal(0, caps.GetProperty("leaseStepsLeft").GetInt64());

        // The saved physics keys are kept but neither offered nor answered while physics are off.
        var keys = await web.PostAsync("/api/Preference/step-present-keys", new { displayedKeys = new[] { "LineNo", "Mrr_mm3ds" } });
        // The reply keeps LineNo in the order given and drops the physics key Mrr_mm3ds.
        Assert.Equal(["LineNo"], keys.GetProperty("displayedKeys").EnumerateArray().Select(k => k.GetString()));
        var offered = await web.GetJsonAsync("/api/Preference/step-present-keys");
        Assert.DoesNotContain(offered.GetProperty("categories").EnumerateArray().SelectMany(c => c.GetProperty("keys").EnumerateArray()),
            k => k.GetProperty("key").GetString() == "Mrr_mm3ds");
        // Preferences are stored as UserConfig.xml in the run directory's work folder, with the
        // displayed keys as Item elements under DisplayedStepPresentKeyList.
        Assert.Contains("Mrr_mm3ds", XElement.Load(Path.Combine(web.RunDirectory, "work", "UserConfig.xml"))
            .Element("DisplayedStepPresentKeyList")!.Elements("Item").Select(e => e.Value));
    }

    [Fact]
    public async Task Preferences_RefuseAnUnsupportedLanguageAndClampTheGraphicCache()
    {
        // The unsupported code xx answers 400, and the language read back afterwards is still en.
        var language = await web.Client.PostAsJsonAsync("/api/Preference/language", new { languageCode = "xx" });
        Assert.Equal(HttpStatusCode.BadRequest, language.StatusCode);
        Assert.Equal("en", (await web.GetJsonAsync("/api/Preference/language")).GetProperty("languageCode").GetString());

        // Worked example: with limits 20 and 500, a value of 900 is clamped to 500. The second
        // call sends only value 5 and gets 20, which shows that the limits set by the first call
        // still apply when none are sent.
        var cache = await web.PostAsync("/api/Preference/graphic-cache", new { lowerLimit = 20, upperLimit = 500, value = 900 });
        Assert.Equal(500, cache.GetProperty("value").GetInt64());
        cache = await web.PostAsync("/api/Preference/graphic-cache", new { value = 5 });
        Assert.Equal(20, cache.GetProperty("value").GetInt64());
    }

    [Fact]
    public async Task PresentCatalog_IsReadInEnglishAndInSimplifiedChinese()
    {
        // Single fails the test unless the catalog has exactly one record for the key.
        var english = await web.GetJsonAsync("/api/present-catalog?lang=en");
        Assert.True(english.GetProperty("success").GetBoolean());
        var feed = english.GetProperty("records").EnumerateArray().Single(r => r.GetProperty("key").GetString() == "Feedrate_mmdmin");
        Assert.Equal("Feed Rate", feed.GetProperty("name").GetString());

        var chinese = await web.GetJsonAsync("/api/present-catalog?lang=zh-Hans");
        Assert.Equal("zh-Hans", chinese.GetProperty("language").GetString());
        feed = chinese.GetProperty("records").EnumerateArray().Single(r => r.GetProperty("key").GetString() == "Feedrate_mmdmin");
        Assert.Equal("进给速度", feed.GetProperty("name").GetString());
    }

    [Fact]
    public async Task PresentLanguage_QueryRanksAboveAcceptLanguageAndAMissingCatalogServesEnglish()
    {
        // Sends a GET with the given Accept-Language header and parses the body as JSON without
        // checking the status.
        async Task<JsonElement> CatalogAsync(string route, string acceptLanguage)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, route);
            request.Headers.Add("Accept-Language", acceptLanguage);
            var response = await web.Client.SendAsync(request);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
        static string? NameOf(JsonElement catalog, string key)
            => catalog.GetProperty("records").EnumerateArray().Single(r => r.GetProperty("key").GetString() == key).GetProperty("name").GetString();

        // With no lang query, the header's first choice zh-CN selects the catalog reported as
        // zh-Hans.
        var byHeader = await CatalogAsync("/api/present-catalog", "zh-CN,en;q=0.8");
        Assert.Equal("zh-Hans", byHeader.GetProperty("language").GetString());
        Assert.Equal("主轴转速", NameOf(byHeader, "SpindleSpeed_rpm"));

        // The lang query wins over the header. The reported language is ja, but the name is the
        // English one, so a language without its own catalog is served English names.
        var byQuery = await CatalogAsync("/api/present-catalog?lang=ja", "zh-CN");
        Assert.Equal("ja", byQuery.GetProperty("language").GetString());
        Assert.Equal("Spindle Speed", NameOf(byQuery, "SpindleSpeed_rpm"));
    }
}

/// <summary>Preferences set through one run of the web service, read by the next run in the same working folder.</summary>
public class PreferenceRestartTests
{
    [Fact]
    public async Task Preferences_SurviveARestartOfTheService()
    {
        // Each run gets a new temporary folder with admin and work subfolders, so nothing is left
        // over from other tests.
        var run = Directory.CreateTempSubdirectory("hinc-prefs-").FullName;
        var admin = Directory.CreateDirectory(Path.Combine(run, "admin")).FullName;
        var work = Directory.CreateDirectory(Path.Combine(run, "work")).FullName;

        // Starts the service in the work folder with the admin folder passed as a config override,
        // then runs the given calls. It then interrupts the service with a 30-second limit and
        // shows the service output if the stop fails. The using statement disposes the process
        // wrapper before the next run starts.
        async Task RunAsync(Func<HttpClient, Task> use)
        {
            using var service = await ServiceProcess.StartWebServiceAsync(work, "--ProxyConfig:AdminDirectory=" + admin);
            await use(service.Client);
            Assert.True(await service.InterruptAsync(TimeSpan.FromSeconds(30)), service.Output);
        }

        await RunAsync(async client =>
        {
            // The first run sets four preferences and checks only that each call succeeds.
            Assert.True((await client.PostAsJsonAsync("/api/Preference/language", new { languageCode = "zh-Hans" })).IsSuccessStatusCode);
            Assert.True((await client.PostAsJsonAsync("/api/Preference/execution-div-config", new { forceCycleLineDiv = true, enableStepDiv = false })).IsSuccessStatusCode);
            Assert.True((await client.PostAsJsonAsync("/api/Preference/step-present-keys", new { displayedKeys = new[] { "ToolId", "LineNo" } })).IsSuccessStatusCode);
            Assert.True((await client.PostAsJsonAsync("/api/Preference/graphic-cache", new { value = 345 })).IsSuccessStatusCode);
        });
        // The preference file must be on disk once the first service has stopped.
        Assert.True(File.Exists(Path.Combine(work, "UserConfig.xml")));

        await RunAsync(async client =>
        {
            // The second run is a new process, so each value here can only come from
            // UserConfig.xml.
            Assert.Equal("zh-Hans", (await client.GetFromJsonAsync<JsonElement>("/api/Preference/language")).GetProperty("languageCode").GetString());
            var div = (await client.GetFromJsonAsync<JsonElement>("/api/Preference/execution-div-config")).GetProperty("config");
            Assert.True(div.GetProperty("forceCycleLineDiv").GetBoolean());
            Assert.False(div.GetProperty("enableStepDiv").GetBoolean());
            var keys = await client.GetFromJsonAsync<JsonElement>("/api/Preference/step-present-keys");
            // The keys come back in the order they were sent, ToolId before LineNo.
            Assert.Equal(["ToolId", "LineNo"], keys.GetProperty("displayedKeys").EnumerateArray().Select(k => k.GetString()));
            Assert.Equal(345, (await client.GetFromJsonAsync<JsonElement>("/api/Preference/graphic-cache")).GetProperty("value").GetInt64());
            // With no lang and no Accept-Language, the saved language picks the catalog.
            Assert.Equal("zh-Hans", (await client.GetFromJsonAsync<JsonElement>("/api/present-catalog")).GetProperty("language").GetString());
        });
    }
}
