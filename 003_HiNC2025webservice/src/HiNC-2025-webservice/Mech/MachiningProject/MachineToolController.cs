/*
 * Serves HTTP endpoints that report, create, load, replace and serialize the machining chain
 * installed on the loaded project's setup equipment. Initialize stores the current chain in
 * IndexService under a session-derived key, and Update later looks a chain up by such a key and
 * installs it. Create builds a blank ClMillingDevice, while Load resolves a named root plus a
 * root-relative file, reads a chain from it and installs it at the stated project generation.
 * Every install goes through InstallChain, which chooses how the source path is stored and
 * restores the previous file and chain if setting or notifying throws.
 */
using Hi.Mech;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Physics;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// Every action here runs under HeldToProjectGeneration; GetXml and Load also carry
    /// ProjectGenerationComparedOnArrival.
    /// </summary>
    [ApiController]
    [Route("api/mech/machine-tool")]
    [HeldToProjectGeneration]
    public class MachineToolController : ControllerBase
    {
        /// <summary>
        /// The only root names TryResolveRoot accepts, matched case-sensitively by its switch; any
        /// other value, null included, is refused.
        /// </summary>
        private const string RootNameProject = "ProjectDirectory";
        private const string RootNameResource = "ResourceDir";
        /// <summary>
        /// Folder under the admin directory that forms the ResourceDir root, so admin directory
        /// /srv/admin gives the root /srv/admin/Resource.
        /// </summary>
        private const string ResourceRelDir = "Resource";

        private IndexService IndexService { get; }
        private IProjectService ProjectService { get; }
        private ProxyProjectService ProxyProjectService { get; }
        private NamedRootResolver Roots { get; }
        /// <summary>
        /// Read again on every access rather than cached, so each call sees the service's current
        /// local project; null when ProjectService is null or gives none.
        /// </summary>
        private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();
        private ILogger<MachineToolController> Logger { get; }

        public MachineToolController(
            IndexService indexService,
            IProjectService projectService,
            ProxyProjectService proxyProjectService,
            NamedRootResolver roots,
            ILogger<MachineToolController> logger)
        {
            IndexService = indexService;
            ProjectService = projectService;
            ProxyProjectService = proxyProjectService;
            Roots = roots;
            Logger = logger;
        }

        /// <summary>
        /// Returned by Get; a default instance, all false and empty, is the answer when no project
        /// is loaded.
        /// </summary>
        public sealed class MachineToolDto
        {
            public bool HasProject { get; init; }
            public bool HasMachineTool { get; init; }
            // True when the setup table names a file but no tool is loaded.
            // False when a tool is loaded, or when there is no project / no file at all.
            public bool Missing { get; init; }
            public string TypeName { get; init; } = "";
            public string Name { get; init; } = "";
            public string Note { get; init; } = "";
            // The setup table's machine-tool file; empty when none is named.
            public string RelFile { get; init; } = "";
        }

        public sealed class LoadRequest
        {
            // "ProjectDirectory" or "ResourceDir"; relFile is relative to that root.
            public string? RootName { get; set; }
            public string? RelFile { get; set; }
        }

        public sealed class UpdateRequest
        {
            /// <summary>IndexService key of an IMachiningChain (e.g. the chainKey returned by /initialize).</summary>
            public string? ChainKey { get; set; }
            /// <summary>
            /// Optional: when blank, the chain is installed with no source and the setup keeps its
            /// previous file; otherwise it is held together with BaseDirectory for read access.
            /// </summary>
            public string? FilePath { get; set; }
            public string? BaseDirectory { get; set; }
        }

        public sealed class CreateRequest
        {
            public string? TypeName { get; set; }
        }

        [HttpPost("initialize")]
        public IActionResult Initialize([FromQuery] string? sessionKey = null)
        {
            LocalProjectService? service = LocalProjectService;
            if (service?.MachiningProject == null) return NotFound(ApiError.NoProjectLoaded());
            if (sessionKey == null) sessionKey = Guid.NewGuid().ToString();
            string key = sessionKey + "-MachineTool";
            var chain = service.MachiningChain;
            // Calling again with the same sessionKey overwrites the entry with the chain current
            // at that time.
            if (chain != null) IndexService[key] = chain;
            // A missing chain whose file is named is not "empty": it is a tool that did not load.
            bool missing = chain == null && !string.IsNullOrEmpty(service.MachiningChainFile);
            var nameNote = chain as INameNote;
            return Ok(new
            {
                sessionKey,
                chainKey = key,
                hasMachineTool = chain != null,
                typeName = chain?.GetType().Name ?? "",
                name = nameNote?.Name ?? "",
                note = nameNote?.Note ?? "",
                relFile = service.MachiningChainFile ?? "",
                missing
            });
        }

        [HttpPost("update")]
        public IActionResult Update(
            [FromBody] UpdateRequest request,
            [FromQuery] string? ifProjectDirectory = null)
        {
            // A moved project directory is answered before anything else.
            var moved = Roots.MovedFromStatedFolder(ifProjectDirectory);
            // A moved project directory is reported before the project or the request is
            // inspected.
            if (moved != null) return moved.ToResult();
            var service = LocalProjectService;
            if (service?.MachiningProject == null) return NotFound(ApiError.NoProjectLoaded());
            if (string.IsNullOrWhiteSpace(request?.ChainKey))
            {
                return BadRequest(new { success = false, error = "chainKey is required" });
            }
            // An unknown key gives 404, while a key holding some other object type gives 409.
            if (!IndexService.TryGetValue(request.ChainKey, out var obj))
            {
                return NotFound(new { success = false, error = $"Key '{request.ChainKey}' not found" });
            }
            if (obj is not IMachiningChain chain)
            {
                return Conflict(new { success = false, error = $"Key '{request.ChainKey}' is not an IMachiningChain (got {obj?.GetType()?.Name})" });
            }

            var collector = new MessageCollector();
            try
            {
                string? source = null;
                if (!string.IsNullOrWhiteSpace(request.FilePath))
                {
                    // A refused path returns its refusal body as a 400 before anything on the
                    // setup changes.
                    if (!Roots.TryHoldRawPath(request.BaseDirectory, request.FilePath,
                            PathAccess.Read, out var path, out var br)) return BadRequest(br);
                    source = path;
                }
                // keepFileWithoutSource is true, so with no FilePath the setup keeps its previous
                // file while its chain is replaced.
                InstallChain(service, chain, source, keepFileWithoutSource: true, collector);
                return Ok(new
                {
                    success = true,
                    typeName = chain.GetType().Name,
                    messages = SessionSinkDtoMapper.ToShellDtos(collector)
                });
            }
            catch (Exception ex)
            {
                // Any InstallChain failure reaches here after its rollback; messages collected
                // before the failure are still returned with the error.
                Logger.LogError(ex, "Error installing machine tool from key {ChainKey}", request.ChainKey);
                return BadRequest(new
                {
                    success = false,
                    error = ex.Message,
                    messages = SessionSinkDtoMapper.ToShellDtos(collector)
                });
            }
        }

        [HttpPost("create")]
        public IActionResult Create([FromBody] CreateRequest request)
        {
            var service = LocalProjectService;
            if (service?.MachiningProject == null) return NotFound(ApiError.NoProjectLoaded());

            // Matches the exact type name; a null request or any other name gives null and a 400.
            IMachiningChain? chain = request?.TypeName switch
            {
                // The only type with a blank form.
                "ClMillingDevice" => new HiMachining.Milling.ClMillingDevice(),
                _ => null,
            };
            if (chain == null)
                return BadRequest(new { success = false, error = $"Unknown chain type '{request?.TypeName}'. Only ClMillingDevice has a blank form; load an Xyzabc preset and edit it in the Topology column." });

            var collector = new MessageCollector();
            try
            {
                // With no source and keepFileWithoutSource false, the setup's file is cleared to
                // null, so Get afterwards reports RelFile "" and Missing false.
                InstallChain(service, chain, null, keepFileWithoutSource: false, collector);
                return Ok(new
                {
                    success = true,
                    typeName = chain.GetType().Name,
                    messages = SessionSinkDtoMapper.ToShellDtos(collector)
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error creating machine tool of type {TypeName}", request.TypeName);
                return BadRequest(new
                {
                    success = false,
                    error = ex.Message,
                    messages = SessionSinkDtoMapper.ToShellDtos(collector)
                });
            }
        }

        [HttpGet]
        public IActionResult Get()
        {
            var service = LocalProjectService;
            if (service?.MachiningProject == null) return Ok(new MachineToolDto());

            var chain = service.MachiningChain;
            // Missing is true only when a file is named but no chain is loaded; with neither, both
            // HasMachineTool and Missing are false.
            if (chain == null)
            {
                // No tool loaded. If the setup table named a file, the file failed to
                // load — that is "missing," not "empty."
                return Ok(new MachineToolDto
                {
                    HasProject = true,
                    RelFile = service.MachiningChainFile ?? "",
                    Missing = !string.IsNullOrEmpty(service.MachiningChainFile)
                });
            }

            var nameNote = chain as INameNote;
            return Ok(new MachineToolDto
            {
                HasProject = true,
                HasMachineTool = true,
                TypeName = chain.GetType().Name,
                Name = nameNote?.Name ?? "",
                Note = nameNote?.Note ?? "",
                RelFile = service.MachiningChainFile ?? ""
            });
        }

        [HttpPost("xml")]
        [ProjectGenerationComparedOnArrival]
        public IActionResult GetXml([FromQuery] bool exhibitionOnly = true)
        {
            var service = LocalProjectService;
            if (service?.MachiningProject == null) return NotFound(ApiError.NoProjectLoaded());

            var chain = service.MachiningChain;
            if (chain == null) return NotFound(new { success = false, error = "No machine tool is currently loaded" });

            try
            {
                // ProjectDirectory falls back to "" when unset, which exhibition mode passes on
                // unchanged.
                var projectDir = service?.ProjectDirectory ?? "";
                // exhibitionOnly: the project directory is only written into the exhibited
                // XML text. Otherwise the project directory must be set and is held first.
                if (!exhibitionOnly)
                {
                    if (string.IsNullOrEmpty(projectDir))
                        return BadRequest(FileRefusals.PathRefused(Roots, PathRefusal.Blank, projectDir));
                    // A write hold is required on the project directory itself; a refusal returns
                    // its body as a 400 before any XML is made.
                    if (!Roots.TryHoldRawPath(projectDir, null, PathAccess.Write,
                            out _, out var held)) return BadRequest(held);
                }
                // The chain writes its own XML for the project directory, and exhibitionOnly is
                // passed through unchanged.
                var xml = chain.MakeXmlSource(projectDir, null, exhibitionOnly);
                return Content(xml.ToString(), "application/xml");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error serializing machine tool to XML");
                return BadRequest(new { success = false, error = ex.Message });
            }
        }

        [HttpPost("load")]
        [ProjectGenerationComparedOnArrival]
        public async Task<IActionResult> Load(
            [FromBody] LoadRequest request,
            [FromQuery] string? ifProjectDirectory = null)
        {
            var localService = LocalProjectService;
            if (localService?.MachiningProject == null)
            {
                // Unlike the other endpoints, Load returns a missing project, a missing file and
                // read or install errors as 200 with an error body; only request, root and path
                // problems give 400.
                return Ok(ApiError.NoProjectLoaded());
            }

            if (string.IsNullOrWhiteSpace(request?.RelFile))
            {
                return BadRequest(new { success = false, error = "relFile is required" });
            }

            // A moved project directory takes precedence over the plain root error when the root
            // cannot be resolved.
            if (!TryResolveRoot(request.RootName, ifProjectDirectory, out var rootDir, out var rootError, out var moved))
            {
                return moved?.ToResult() ?? BadRequest(new { success = false, error = rootError });
            }

            // The caller names a root and a root-relative file; the root's folder is
            // resolved here, never supplied by the caller. The path is refused when it
            // steps outside the root.
            var relFile = request.RelFile.Replace('\\', '/');
            string absolute;
            try
            {
                // Normalizing collapses ".." segments, so root /p with relFile "a/../../x.xml"
                // becomes /x.xml before the under-root check judges it.
                absolute = Path.GetFullPath(Path.Combine(rootDir, relFile));
            }
            catch (Exception ex)
            {
                return BadRequest(new { success = false, error = "Invalid path: " + ex.Message });
            }

            if (!Roots.TryHoldUnderRoot(rootDir, absolute, PathAccess.Read, out var refusal))
                return BadRequest(Roots.PathRefusalBody(refusal, relFile,
                    new { success = false, error = "Path escapes the chosen root" }));

            // Existence is checked only after the path has been accepted under the root.
            if (!System.IO.File.Exists(absolute))
            {
                return Ok(new { success = false, error = "File not found: " + relFile });
            }

            var collector = new MessageCollector();
            try
            {
                // Reading progress is routed to this controller's logger, not to the collector
                // returned to the caller.
                var progress = ActionProgress<object>.FromLogger(Logger);
                // The chain is read from the file's own directory and name.
                var baseDir = Path.GetDirectoryName(absolute) ?? rootDir;
                var fileName = Path.GetFileName(absolute);
                var chain = XFactory.GenByFile<IMachiningChain>(baseDir, fileName, (IProgress<Hi.Common.Messages.IMessage>)progress, true);
                // A null result from the reader is reported as a failure, and the setup is left
                // untouched.
                if (chain == null)
                    return Ok(new { success = false, error = "Failed to materialize IMachiningChain from file" });

                // Installed at the stated project generation.
                var held = await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync(HttpContext,
                    () => InstallChain(localService, chain, absolute, keepFileWithoutSource: true, collector,
                        request.RootName == RootNameProject ? rootDir : (string?)null));
                // A non-null result from the generation guard is returned as is. For a
                // ProjectDirectory root, its resolved folder is used as the project directory when
                // choosing the stored path; otherwise InstallChain uses the service's own.
                if (held != null) return held;

                var nameNote = chain as INameNote;
                return Ok(new
                {
                    success = true,
                    typeName = chain.GetType().Name,
                    name = nameNote?.Name ?? "",
                    note = nameNote?.Note ?? "",
                    relFile = localService.MachiningChainFile ?? "",
                    messages = SessionSinkDtoMapper.ToShellDtos(collector)
                });
            }
            catch (Exception ex)
            {
                // Failures while reading or installing come back as 200 with success false,
                // carrying the messages collected so far.
                Logger.LogError(ex, "Error loading machine tool from {RootName}:{RelFile}", request.RootName, request.RelFile);
                return Ok(new
                {
                    success = false,
                    error = ex.Message,
                    messages = SessionSinkDtoMapper.ToShellDtos(collector)
                });
            }
        }

        /// <summary>
        /// Installs <paramref name="chain"/> on the project's setup table, raising the
        /// edited notification, and rolling the setup table back to its previous file
        /// and chain on failure. <paramref name="keepFileWithoutSource"/>
        /// distinguishes "Create" (no file relation) from "Load/Update"
        /// (the previous relation kept when no file path is supplied).
        /// </summary>
        private void InstallChain(
            LocalProjectService localService,
            IMachiningChain chain,
            string? absoluteSource,
            bool keepFileWithoutSource,
            MessageCollector collector,
            string? requestProjectDir = null)
        {
            // Thrown before anything is changed; Update and Create turn it into a 400, and Load
            // into a 200 with success false.
            var setup = localService.SetupEquipment
                ?? throw new InvalidOperationException("The project has no SetupEquipment to install a machine tool onto");

            // Captured before any change, so the catch below can put both back.
            var previousChain = setup.MachiningChain;
            var previousFile = setup.MachiningChainFile;
            // A project directory from the request overrides the service's own when choosing the
            // stored path.
            var projectDir = requestProjectDir ?? localService.ProjectDirectory;
            // Without a source, Load/Update keep the previous file; Create clears it.
            string? relFile = keepFileWithoutSource ? previousFile : null;

            // The source path is stored as:
            //   1. Project file (under the project directory)  → project-relative.
            //   2. Resource file (under the resource root)      → resource-relative,
            //      and the chain's XML source is made a file reference to it.
            //   3. Otherwise                                     → full path.
            if (!string.IsNullOrEmpty(absoluteSource))
            {
                // With project directory /p, the source /p/m/a.xml is stored as "m/a.xml"; a file
                // under the resource root is stored relative to that root; /other/z.xml is stored
                // as its full path with forward slashes.
                var fullSource = Path.GetFullPath(absoluteSource);
                if (!string.IsNullOrEmpty(projectDir) && IsDescendant(projectDir, fullSource))
                {
                    relFile = Path.GetRelativePath(projectDir, fullSource).Replace('\\', '/');
                }
                else if (!string.IsNullOrEmpty(projectDir)
                         && TryResolveRoot(RootNameResource, ifProjectDirectory: null, out var resourceDir, out _, out _)
                         && IsDescendant(resourceDir!, fullSource))
                {
                    // This branch also needs a non-empty project directory, so with no project
                    // directory a resource file is stored by its full path.
                    relFile = Path.GetRelativePath(resourceDir!, fullSource).Replace('\\', '/');
                    // Only resource-root sources have the chain's XML source turned into a file
                    // reference, built from the project directory and the resource-relative name.
                    XmlUtil.MakeXmlSourceToFileRef(chain, projectDir!, relFile, false);
                }
                else
                {
                    relFile = fullSource.Replace('\\', '/');
                }
            }

            try
            {
                // File, then chain, then notification; if any of them throws, both values are
                // restored and listeners are notified again before the exception is rethrown.
                setup.MachiningChainFile = relFile;
                setup.MachiningChain = chain;
                localService.NotifySetupEquipmentEdited((IProgress<IMessage>)collector);
            }
            catch
            {
                setup.MachiningChainFile = previousFile;
                setup.MachiningChain = previousChain;
                localService.NotifySetupEquipmentEdited((IProgress<IMessage>)collector);
                throw;
            }
        }

        /// <summary>
        /// Resolves a named root to its folder. The root is NAMED (a closed set:
        /// ProjectDirectory or ResourceDir), never a path supplied by the caller.
        /// </summary>
        private bool TryResolveRoot(
            string? rootName,
            string? ifProjectDirectory,
            out string? rootDir,
            out string? error,
            out ProjectRootMoved? moved)
        {
            // Out values are cleared first, so every failing return leaves rootDir and moved null
            // unless the resolver set moved.
            rootDir = null;
            error = null;
            moved = null;
            var admin = ProxyProjectService?.AdminDirectory;

            switch (rootName)
            {
                case RootNameProject:
                    // Resolution against the stated project directory is left to Roots, which may
                    // report a move through moved.
                    if (!Roots.TryResolveRoot(RootNameProject, ifProjectDirectory, out var projectDir, out var projectError,
                            out moved))
                    {
                        // A generic message is used when no move was reported; with a move, the
                        // resolver's own error is kept, though Load answers with the move result
                        // instead.
                        error = moved == null ? "Project directory is not available" : projectError;
                        return false;
                    }
                    rootDir = Path.GetFullPath(projectDir!);
                    break;
                case RootNameResource:
                    // The resource tree lies under the admin directory and is not guarded
                    // by the project generation.
                    if (string.IsNullOrEmpty(admin))
                    {
                        error = "Admin directory is not configured";
                        return false;
                    }
                    // The resource root ignores ifProjectDirectory and depends only on the proxy
                    // service's admin directory.
                    rootDir = Path.GetFullPath(Path.Combine(admin, ResourceRelDir));
                    break;
                default:
                    error = $"Unknown root '{rootName}'. Expected '{RootNameProject}' or '{RootNameResource}'.";
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Root /p becomes "/p/", so /p/a.xml passes, /pq/a.xml fails thanks to the added
        /// separator, and /p itself passes through the equality test; comparison ignores case.
        /// </summary>
        private static bool IsDescendant(string root, string candidate)
        {
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;
            var candidateFull = Path.GetFullPath(candidate);
            return candidateFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidateFull + Path.DirectorySeparatorChar, rootFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
