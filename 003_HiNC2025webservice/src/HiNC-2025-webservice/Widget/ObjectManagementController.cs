/*
 * Exposes HTTP endpoints that build objects from XML text or XML files through `XFactory`, keep
 * them under string keys in `IndexService`, turn them back into XML through `IMakeXmlSource`, and
 * pass an object from `Copy` to `Paste` through `UserService.SelectedItem`. Before a file at a
 * client-supplied path is read or written, the path pair goes through
 * `NamedRootResolver.TryHoldRawPath`, and a refusal becomes a `BadRequest` carrying the hold's
 * result object. Endpoints that take `ifProjectDirectory` check `MovedFrom` on arrival and again
 * just before storing. Each store runs inside
 * `HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync`, whose non-null result is
 * returned in place of success. Unexpected exceptions are logged at error level and become a
 * `BadRequest` that carries the exception message.
 */
using SyleMex_webservice.Common;
using SyleMex_webservice.Environments;
using Hi.Common.XmlUtils;
using Microsoft.AspNetCore.Mvc;
using System.Xml.Linq;

namespace SyleMex_webservice.Widget
{
    // Object operations on the in-memory `IndexService` registry. Operations that read or
    // write a file at a client-picked path check it through the named-root hold first.
    [ApiController]
    [Route("api/[Controller]")]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    public class ObjectManagementController : ControllerBase
    {
        /// <summary>
        /// Keyed object registry: this controller reads it with `TryGetValue` and writes to it only
        /// inside `InstallAtStatedGenerationAsync` callbacks.
        /// </summary>
        private IndexService IndexService { get; }
        /// <summary>
        /// Holds `SelectedItem`, which `Copy` sets and which `Paste` and `GetSelectedItem` read; it
        /// is the only link between a copy and a later paste.
        /// </summary>
        private UserService UserService { get; }
        /// <summary>
        /// Supplies path holds, the moved-folder check, the side-file check used by `Copy`, and the
        /// context that `FileRefusals` uses to phrase refusals.
        /// </summary>
        private NamedRootResolver Roots { get; }
        private Microsoft.Extensions.Logging.ILogger<ObjectManagementController> Logger { get; }

        // Returns a result when the stated project folder has moved; otherwise null.
        private ActionResult MovedFrom(string? ifProjectDirectory)
            => Roots.MovedFromStatedFolder(ifProjectDirectory)?.ToResult();

        /// <summary>
        /// All four dependencies come from dependency injection and are only stored here.
        /// </summary>
        public ObjectManagementController(
            IndexService indexService,
            UserService userService,
            NamedRootResolver roots,
            Microsoft.Extensions.Logging.ILogger<ObjectManagementController> logger)
        {
            this.IndexService = indexService;
            this.UserService = userService;
            this.Roots = roots;
            this.Logger = logger;
        }

        // Surfaces a refused path as a path-refusal `BadRequest`.
        private ActionResult Refused(Hi.Common.PathUtils.PathRefusedException refused)
        {
            // Refusals are logged at information level, while the general catch blocks log at
            // error level.
            Logger.LogInformation("A path is refused: {Message}", refused.Message);
            return BadRequest(FileRefusals.PathRefused(Roots, refused.Refusal, refused.RefusedPath));
        }

        // Request bodies let POST send the XML text and load resources in JSON.
        public class LoadRequest { public string? XmlText { get; set; } public object[]? LoadResources { get; set; } }
        /// <summary>
        /// Same shape as `LoadRequest`; `Paste` takes each non-null field over its query
        /// counterpart.
        /// </summary>
        public class PasteRequest { public string? XmlText { get; set; } public object[]? LoadResources { get; set; } }
        /// <summary>
        /// `ApplyXml` uses it the same way, so the body can supply the XML even though `xmlText` is
        /// also a query parameter.
        /// </summary>
        public class ApplyXmlRequest { public string? XmlText { get; set; } public object[]? LoadResources { get; set; } }

        /// <summary>
        /// Builds one object and stores it under `objectKey`. Non-empty body `XmlText` wins, and
        /// `filePath` is then ignored. Without it a non-empty `filePath` is loaded. With neither,
        /// the request is refused. The response reports the runtime type's short name.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult<string>> Load(
            string objectKey,
            string? filePath = null,
            string? baseDirectory = null,
            [FromQuery] object[]? loadResources = null,
            [FromBody] LoadRequest? request = null,
            [FromQuery] string? ifProjectDirectory = null)
        {
            ActionResult Discharged;
            object? loadedObject;
            // Rejects a moved project folder before any XML is parsed or any file is read.
            if (MovedFrom(ifProjectDirectory) is { } movedRefused) return movedRefused;
            try
            {
                loadedObject = null;
                // The progress object is built from `Logger` and is passed to whichever `XFactory`
                // call this request makes.
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);

                // Prefer explicit XML text when provided
                if (request != null && !string.IsNullOrEmpty(request.XmlText))
                {
                    // References in the XML text resolve against the base directory, so it is held too.
                    if (!string.IsNullOrEmpty(baseDirectory)
                        && !Roots.TryHoldRawPath(baseDirectory, null, Hi.Common.PathUtils.PathAccess.Read, out _, out var textHoldObj))
                        return BadRequest(textHoldObj);
                    // Parse errors and `XFactory.Gen` failures share this catch, so both come back
                    // as "Invalid XML".
                    try
                    {
                        var xElement = XElement.Parse(request.XmlText!);
                        // Load resources come from the body first, then the query, then an empty
                        // array. For example, a null body list with a query list `[a]` yields
                        // `[a]`.
                        loadedObject = XFactory.Gen<object>(xElement, baseDirectory, progress, true, request.LoadResources ?? loadResources ?? new object[0]);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Invalid XML");
                        return BadRequest($"Invalid XML: {ex.Message}");
                    }
                }
                else if (!string.IsNullOrEmpty(filePath))
                {
                    // File-based load: refuse a path the hold would escape.
                    if (!Roots.TryHoldRawPath(baseDirectory, filePath, Hi.Common.PathUtils.PathAccess.Read, out _, out var holdObj))
                        return BadRequest(holdObj);
                    // This branch uses only the query `loadResources`, so a body `LoadResources`
                    // is ignored. Exceptions raised here reach the outer catch and report "Load
                    // failed", not "Invalid XML".
                    loadedObject = XFactory.GenByFile<object>(baseDirectory!, filePath, progress, true, loadResources ?? new object[0]);
                }
                else
                {
                    // Reached when body `XmlText` is empty or missing and `filePath` is empty.
                    return BadRequest("Either file path or XML text is required");
                }

                // Covers a factory call that returns null without throwing.
                if (loadedObject == null)
                    return BadRequest("Failed to load object");

                // Store the loaded object unless the project folder has moved meanwhile.
                if (!string.IsNullOrEmpty(objectKey))
                {
                    // Because of `??`, the install runs only when `MovedFrom` returns null. A
                    // non-null result from either call is returned, and the registry is left
                    // unchanged.
                    Discharged = MovedFrom(ifProjectDirectory) ?? await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync(HttpContext,
                        () => IndexService[objectKey] = loadedObject);
                    if (Discharged is not null)
                        return Discharged;
                }

                // With an empty `objectKey`, the object is still built and its type reported, but
                // nothing is stored.
                return Ok(new { success = true, objectKey, type = loadedObject.GetType().Name });
            }
            catch (Exception ex)
            {
                // Catches file-load failures and exceptions from the store step.
                Logger.LogError(ex, "Load failed");
                return BadRequest($"Load failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Follows `Load` step for step, but uses `resourceDirectory` as the base and takes no
        /// `ifProjectDirectory`. Neither the arrival check nor the pre-store `MovedFrom` check runs
        /// here.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult<string>> LoadResource(
            string objectKey,
            string? filePath = null,
            string? resourceDirectory = null,
            [FromQuery] object[]? loadResources = null,
            [FromBody] LoadRequest? request = null)
        {
            ActionResult Discharged;
            object? loadedObject;
            try
            {
                loadedObject = null;
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);

                // Prefer explicit XML text when provided
                if (request != null && !string.IsNullOrEmpty(request.XmlText))
                {
                    // References in the XML text resolve against the resource directory, so it is held too.
                    if (!string.IsNullOrEmpty(resourceDirectory)
                        && !Roots.TryHoldRawPath(resourceDirectory, null, Hi.Common.PathUtils.PathAccess.Read, out _, out var textHoldObj))
                        return BadRequest(textHoldObj);
                    try
                    {
                        var xElement = XElement.Parse(request.XmlText!);
                        // Resource precedence is the same as in `Load`: body list, then query
                        // list, then an empty array.
                        loadedObject = XFactory.Gen<object>(xElement, resourceDirectory, progress, true, request.LoadResources ?? loadResources ?? new object[0]);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Invalid XML");
                        return BadRequest($"Invalid XML: {ex.Message}");
                    }
                }
                else if (!string.IsNullOrEmpty(filePath))
                {
                    // Resource file load: refuse a path the hold would escape.
                    if (!Roots.TryHoldRawPath(resourceDirectory, filePath, Hi.Common.PathUtils.PathAccess.Read, out _, out var holdObj))
                        return BadRequest(holdObj);
                    // As in `Load`, a body `LoadResources` is not used on the file path.
                    loadedObject = XFactory.GenByFile<object>(resourceDirectory!, filePath, progress, true, loadResources ?? new object[0]);
                }
                else
                {
                    return BadRequest("Either file path or XML text is required");
                }

                if (loadedObject == null)
                    return BadRequest("Failed to load object from resource");

                // Store the loaded object
                if (!string.IsNullOrEmpty(objectKey))
                {
                    // The generation gate is the only condition on storing here.
                    Discharged = await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync(HttpContext,
                        () => IndexService[objectKey] = loadedObject);
                    if (Discharged is not null)
                        return Discharged;
                }

                return Ok(new { success = true, objectKey, type = loadedObject.GetType().Name });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Load resource failed");
                return BadRequest($"Load resource failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes a stored object's XML source to a held path. A missing key gives 404, and an
        /// object without `IMakeXmlSource` gives 400.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> SaveAs(
            string objectKey,
            string filePath,
            string? baseDirectory = null,
            [FromQuery] string? ifProjectDirectory = null)
        {
            if (MovedFrom(ifProjectDirectory) is { } moved) return moved;
            try
            {
                if (!IndexService.TryGetValue(objectKey, out var obj))
                    return NotFound($"Object with key '{objectKey}' not found");

                if (obj is not IMakeXmlSource xmlSource)
                    return BadRequest("Object does not implement IMakeXmlSource");

                // The hold asks for write access, and the write uses the returned `writePath`
                // rather than the raw `filePath`.
                if (!Roots.TryHoldRawPath(baseDirectory, filePath, Hi.Common.PathUtils.PathAccess.Write, out var writePath, out var holdObj))
                    return BadRequest(holdObj);
                // Plain overwrite of the held path, without a backup file.
                XmlUtil.MakeXmlSourceToFile(xmlSource, writePath, false);
                // The message echoes the raw pair, not `writePath`. For example, a null
                // `baseDirectory` with `filePath` "a.xml" reports "Object saved to a.xml".
                return Ok(new { success = true, message = $"Object saved to {Path.Combine(baseDirectory ?? "", filePath ?? "")}" });
            }
            catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
            {
                // Only refusals other than `PathRefusal.None` land here; a `PathRefusedException`
                // carrying `None` falls through to the general catch.
                return Refused(ex);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Save failed");
                return BadRequest($"Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Puts a stored object into `UserService.SelectedItem` and, when the object supports it,
        /// returns its XML text so a client can paste it elsewhere.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult<string>> Copy(
            string objectKey,
            string? baseDirectory = null,
            string? relFile = null,
            [FromQuery] string? ifProjectDirectory = null)
        {
            if (MovedFrom(ifProjectDirectory) is { } moved) return moved;
            try
            {
                // An unknown key returns 404 before `SelectedItem` is touched.
                if (!IndexService.TryGetValue(objectKey, out var obj))
                    return NotFound($"Object with key '{objectKey}' not found");

                // The path pair is only checked when the object can make XML source and a base
                // directory is given.
                if (obj is IMakeXmlSource
                    && !string.IsNullOrEmpty(baseDirectory)
                    && !Roots.TryHoldRawPath(baseDirectory, relFile, Hi.Common.PathUtils.PathAccess.Write, out _, out var holdObj))
                    return BadRequest(holdObj);
                // Store in user service
                UserService.SelectedItem = obj;

                // Generate XML text
                string? xmlText = null;
                // Objects without `IMakeXmlSource` are still selected; the response then carries a
                // null `xmlText`.
                if (obj is IMakeXmlSource xmlAccessible)
                {
                    try
                    {
                        // The third argument occupies the `exhibitionOnly` position (as in
                        // `GetXml`) and is true whenever `Roots` reports that side files cannot be
                        // emitted for this pair.
                        XElement xElement = xmlAccessible.MakeXmlSource(baseDirectory, relFile, !Roots.CanEmitSideFiles(baseDirectory, relFile));
                        xmlText = xElement.ToString();
                    }
                    catch (Exception ex)
                    {
                        // `SelectedItem` was assigned before generation, so the selection stays in
                        // place even when the XML cannot be produced.
                        Logger.LogWarning(ex, "XML generation failed");
                        // Still success, but without the XML text.
                        return Ok(new { success = true, type = obj.GetType().Name, message = ex.Message });
                    }
                }

                return Ok(new
                {
                    success = true,
                    type = obj.GetType().Name,
                    xmlText = xmlText
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Copy failed");
                return BadRequest($"Copy failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the paste source in this order: body `XmlText`, query `xmlText`, then
        /// `SelectedItem`. The result can be checked against `expectedType` and stored under
        /// `objectKey`.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult<string>> Paste(
            string objectKey,
            string? baseDirectory = null,
            [FromQuery] object[]? loadResources = null,
            string? xmlText = null,
            string? expectedType = null,
            [FromBody] PasteRequest? request = null,
            [FromQuery] string? ifProjectDirectory = null)
        {
            ActionResult Discharged;
            object? pastedObject;
            if (MovedFrom(ifProjectDirectory) is { } movedRefused) return movedRefused;
            try
            {
                pastedObject = null;
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);

                if (request != null)
                {
                    // `??` treats only null as absent. A body `XmlText` of "" therefore replaces a
                    // query `xmlText`, fails the emptiness test below, and makes the paste fall
                    // back to `SelectedItem`.
                    xmlText = request.XmlText ?? xmlText;
                    loadResources = request.LoadResources ?? loadResources;
                }

                // If XML text is provided, parse and create object from it
                if (!string.IsNullOrEmpty(xmlText))
                {
                    // References in the XML text resolve against the base directory, so it is held too.
                    if (!string.IsNullOrEmpty(baseDirectory)
                        && !Roots.TryHoldRawPath(baseDirectory, null, Hi.Common.PathUtils.PathAccess.Read, out _, out var textHoldObj))
                        return BadRequest(textHoldObj);
                    try
                    {
                        var xElement = XElement.Parse(xmlText!);
                        // The merged `loadResources`, from the body or else the query, is used,
                        // with an empty array when both are null.
                        pastedObject = XFactory.Gen<object>(xElement, baseDirectory, progress, true, loadResources ?? new object[0]);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Invalid XML");
                        return BadRequest($"Invalid XML: {ex.Message}");
                    }
                }
                else if (UserService.SelectedItem != null)
                {
                    // Use the copied object from UserService
                    pastedObject = UserService.SelectedItem;
                }
                else
                {
                    // Reached only when there is no usable XML text and nothing has been copied
                    // yet.
                    return BadRequest("No object to paste (SelectedItem is null and no XML provided)");
                }

                // Only the XML branch can produce null here; the `SelectedItem` branch was already
                // checked for null.
                if (pastedObject == null)
                    return BadRequest("Failed to create object from paste source");

                // Type validation (if expectedType is provided)
                if (!string.IsNullOrEmpty(expectedType))
                {
                    // `Type.GetType` returns null for a name it cannot resolve, and the check
                    // below is then skipped. An unresolvable `expectedType` lets any object
                    // through.
                    var expectedTypeObj = Type.GetType(expectedType);
                    if (expectedTypeObj != null && !expectedTypeObj.IsAssignableFrom(pastedObject.GetType()))
                    {
                        // The message shows the requested name as given, next to the short name of
                        // the actual type.
                        return BadRequest($"Type mismatch: Expected {expectedType} but got {pastedObject.GetType().Name}");
                    }
                }

                // Store the pasted object under the given key (if provided) unless the project
                // folder has moved meanwhile.
                if (!string.IsNullOrEmpty(objectKey))
                {
                    // As in `Load`, the folder is checked again, and the store runs only if that
                    // check and the generation gate both pass.
                    Discharged = MovedFrom(ifProjectDirectory) ?? await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync(HttpContext,
                        () => IndexService[objectKey] = pastedObject);
                    if (Discharged is not null)
                        return Discharged;
                }

                // An empty `objectKey` reports success without storing anything.
                return Ok(new { success = true, objectKey, type = pastedObject.GetType().Name });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Paste failed");
                return BadRequest($"Paste failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A POST endpoint that takes only query parameters and returns the XML of a stored object
        /// as a plain string body.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult<string>> GetXml(
            [FromQuery] string objectKey,
            [FromQuery] string? baseDirectory = null,
            [FromQuery] string? relFile = null,
            [FromQuery] bool exhibitionOnly = true,
            [FromQuery] string? ifProjectDirectory = null)
        {
            if (MovedFrom(ifProjectDirectory) is { } moved) return moved;
            try
            {
                if (!IndexService.TryGetValue(objectKey, out var obj))
                    return NotFound($"Object with key '{objectKey}' not found");

                if (obj is not IMakeXmlSource xmlSource)
                    return BadRequest("Object does not implement IMakeXmlSource");

                // An `exhibitionOnly:false` caller references the supplied path pair, so it is
                // checked through `TryHoldRawPath`; `exhibitionOnly:true` needs no check.
                if (!exhibitionOnly)
                {
                    // When exhibition-only output is turned off, at least one of the pair must be
                    // given; if both are empty, the refusal is `MissingBaseNull`.
                    if (string.IsNullOrEmpty(baseDirectory) && string.IsNullOrEmpty(relFile))
                        return BadRequest(FileRefusals.PathRefused(Roots, Hi.Common.PathUtils.PathRefusal.MissingBaseNull, relFile));
                    // The pair is held for write access, the same level that `SaveAs` uses.
                    if (!Roots.TryHoldRawPath(baseDirectory, relFile, Hi.Common.PathUtils.PathAccess.Write, out _, out var holdObj))
                        return BadRequest(holdObj);
                }
                // The flag is passed through unchanged, so this call is the only place where the
                // caller's `exhibitionOnly` takes effect.
                XElement xElement = xmlSource.MakeXmlSource(baseDirectory, relFile, exhibitionOnly);
                return Ok(xElement.ToString());
            }
            catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
            {
                // As in `SaveAs`, a refusal carrying `PathRefusal.None` goes to the general catch.
                return Refused(ex);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Get XML failed");
                return BadRequest($"Get XML failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the object under `objectKey` with one built from XML. Unlike `Load`, an empty
        /// key is not skipped; the store is always attempted.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> ApplyXml(
            string objectKey,
            string xmlText,
            string? baseDirectory = null,
            [FromQuery] object[]? loadResources = null,
            [FromBody] ApplyXmlRequest? request = null,
            [FromQuery] string? ifProjectDirectory = null)
        {
            object? newObject;
            if (MovedFrom(ifProjectDirectory) is { } moved) return moved;
            try
            {
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);

                if (request != null)
                {
                    // Body values win when they are non-null, so the body can carry XML too large
                    // for a query string.
                    xmlText = request.XmlText ?? xmlText;
                    loadResources = request.LoadResources ?? loadResources;
                }

                if (string.IsNullOrEmpty(xmlText))
                    return BadRequest("XML text is required");

                XElement xElement;
                try
                {
                    // Parsing comes before the base-directory hold here, so malformed XML is
                    // reported even when the directory would also be refused.
                    xElement = XElement.Parse(xmlText!);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Invalid XML");
                    return BadRequest($"Invalid XML: {ex.Message}");
                }

                // References in the XML text resolve against the base directory, so it is held too.
                if (!string.IsNullOrEmpty(baseDirectory)
                    && !Roots.TryHoldRawPath(baseDirectory, null, Hi.Common.PathUtils.PathAccess.Read, out _, out var textHoldObj))
                    return BadRequest(textHoldObj);
                // This call is outside the parse try, so its exceptions report "Apply XML failed"
                // rather than "Invalid XML".
                newObject = XFactory.Gen<object>(xElement, baseDirectory, progress, true, loadResources ?? new object[0]);
                if (newObject == null)
                    return BadRequest("Failed to create object from XML");

                // Store the new object unless the project folder has moved meanwhile.
                ActionResult Discharged = MovedFrom(ifProjectDirectory) ?? await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync(HttpContext,
                    () => IndexService[objectKey] = newObject);
                // A non-null result means either the folder moved or the generation gate declined,
                // and the previous object stays under the key.
                if (Discharged is not null)
                    return Discharged;
                // Unlike the other storing endpoints, the response does not echo `objectKey`.
                return Ok(new { success = true, type = newObject.GetType().Name });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Apply XML failed");
                return BadRequest($"Apply XML failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Separates a missing key (404) from a stored object that cannot produce XML (200 with
        /// false).
        /// </summary>
        [HttpGet("[action]")]
        public async Task<ActionResult<bool>> SupportsXml(string objectKey)
        {
            try
            {
                if (!IndexService.TryGetValue(objectKey, out var obj))
                    return NotFound($"Object with key '{objectKey}' not found");

                return Ok(obj is IMakeXmlSource);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Check XML support failed");
                return BadRequest($"Check XML support failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports on the current copy buffer without returning the object itself.
        /// </summary>
        [HttpGet("[action]")]
        public async Task<ActionResult<object>> GetSelectedItem()
        {
            try
            {
                if (UserService.SelectedItem == null)
                    return Ok(new { hasSelectedItem = false });

                // The null check just above makes the `!` assertion hold unless another request
                // clears `SelectedItem` in between.
                var obj = UserService.SelectedItem!;
                return Ok(new
                {
                    hasSelectedItem = true,
                    type = obj.GetType().Name,
                    supportsXml = obj is IMakeXmlSource
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Get SelectedItem failed");
                return BadRequest($"Get SelectedItem failed: {ex.Message}");
            }
        }



    }


}
