/*
 * Returns catalog.en.json from PresentCatalogService.CatalogDirectory, rewritten for the language
 * resolved from the request. Each record under "records" gets a localized name and short name,
 * falling back to its English fields, plus localized and English value labels where the service
 * has them. The root object also gets "language" and "success" fields, and the result is sent as
 * raw JSON.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Environments
{
    /// <summary>
    /// Serves the present catalog (StepPresentCatalog/catalog.en.json) with the requested
    /// language's names, short names and value labels overlaid; the English value labels are
    /// added alongside the localized ones.
    /// </summary>
    [ApiController]
    [Route("api/present-catalog")]
    public class PresentCatalogController : ControllerBase
    {
        private readonly PresentCatalogService _catalogService;
        private readonly ILogger<PresentCatalogController> _logger;

        public PresentCatalogController(
            PresentCatalogService catalogService,
            ILogger<PresentCatalogController> logger)
        {
            _catalogService = catalogService;
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Get()
        {
            try
            {
                var path = Path.Combine(PresentCatalogService.CatalogDirectory, "catalog.en.json");
                if (!System.IO.File.Exists(path))
                {
                    // A missing file gives 200 with success false, not an error status.
                    return Ok(new
                    {
                        success = false,
                        message = "catalog.en.json not found under StepPresentCatalog/",
                    });
                }

                var lang = _catalogService.ResolveLanguage(Request);
                var labels = _catalogService.GetLabels(lang);

                var json = JsonNode.Parse(System.IO.File.ReadAllText(path));
                if (json?["records"] is JsonArray records)
                {
                    foreach (var record in records.OfType<JsonObject>())
                    {
                        var key = record["key"]?.GetValue<string>();
                        var englishName = record["englishName"]?.GetValue<string>();
                        var englishShortName = record["englishShortName"]?.GetValue<string>();
                        // A null key is looked up as "", and label stays null when no entry
                        // exists, which triggers the English fallbacks below.
                        labels.TryGetValue(key ?? "", out var label);
                        record["name"] = label?.Name ?? englishName;
                        // The fallback chain runs from localized short name, to localized name, to
                        // English short name.
                        record["shortName"] = label?.ShortName ?? label?.Name ?? englishShortName;
                        var valueLabels = _catalogService.ResolveValueLabels(key, lang);
                        // Only records that have value labels for this language get both maps;
                        // other records keep whatever the file holds.
                        if (valueLabels != null)
                        {
                            record["valueLabels"] = ValueLabelsNode(valueLabels);
                            record["englishValueLabels"] = ValueLabelsNode(PresentCatalogService.EnglishValueLabels(key));
                        }
                    }
                }

                // The language and success fields are written onto the root object of the parsed
                // file.
                json!["language"] = lang;
                json["success"] = true;
                return Content(json.ToJsonString(), "application/json");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error serving the present catalog");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Writes entries in ascending numeric order with invariant-culture keys; for example
        /// {2:"B",1:"A"} becomes {"1":"A","2":"B"}.
        /// </summary>
        private static JsonObject ValueLabelsNode(IReadOnlyDictionary<int, string> labels)
        {
            var node = new JsonObject();
            foreach (var (code, label) in labels.OrderBy(entry => entry.Key))
                node[code.ToString(CultureInfo.InvariantCulture)] = label;
            return node;
        }
    }
}
