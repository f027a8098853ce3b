using System;
using System.IO;
using Hi.Cbtr;
using Hi.Common;
using PathUtils = Hi.Common.PathUtils;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom
{
    [ApiController]
    [Route("api/[Controller]")]
    [HeldToProjectGeneration]
    [RefuseSolidEditWhilePlayerLocked("cubeTreeFileKey")]
    public class CubeTreeFileController : ControllerBase
    {
        private IndexService IndexService { get; }
        private IProjectService ProjectService { get; }
        private NamedRootResolver Roots { get; }
        /// <summary>
        /// Null when no project service is injected.
        /// </summary>
        private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();

        /// <summary>
        /// The CubeTree key, the named root and the file path relative to that root.
        /// </summary>
        public sealed class CubeTreeSourceRequest
        {
            public string CubeTreeFileKey { get; set; }
            public string RootName { get; set; }
            public string RelFile { get; set; }
        }
        private ILogger<CubeTreeFileController> Logger { get; }

        public CubeTreeFileController(IndexService indexService, IProjectService projectService, NamedRootResolver roots, ILogger<CubeTreeFileController> logger)
        {
            IndexService = indexService;
            ProjectService = projectService;
            Roots = roots;
            Logger = logger;
        }
        
        [HttpPost("[action]")]
        public ActionResult<string> New(string key = null)
        {
            // Without a key, a fresh GUID is used; an existing key is replaced by a new empty
            // CubeTreeFile.
            key = key ?? System.Guid.NewGuid().ToString();
            IndexService[key] = new CubeTreeFile();
            return Ok(key);
        }
        
        [HttpGet("[action]")]
        public ActionResult<object> Get(string cubeTreeFileKey)
        {
            if(IndexService.TryGetValue(this, cubeTreeFileKey, out CubeTreeFile cubeTreeFile) is { } br)
                return br;
            
            return Ok(cubeTreeFile?.ToPresentDto());
        }
        
        /// <summary>
        /// Sets the CubeTree geometry source to <paramref name="relativePath"/>, which must
        /// resolve under <see cref="CubeTreeFile"/>'s <c>BaseDirectory</c>.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult SetSourceFile(string cubeTreeFileKey, string relativePath)
        {
            if(IndexService.TryGetValue(this, cubeTreeFileKey, out CubeTreeFile cubeTreeFile) is { } br)
                return br;

            // Reject a path that escapes the base directory.
            if(!string.IsNullOrEmpty(relativePath)
                && !Roots.TryHoldRawPath(cubeTreeFile.BaseDirectory, relativePath, PathUtils.PathAccess.Read, out _, out object refusal))
                return BadRequest(refusal);

            // Null is stored as an empty string.
            cubeTreeFile.SourceFile = relativePath ?? string.Empty;
            return Ok();
        }

        /// <summary>
        /// Sets the CubeTree geometry source from a root-named relative path. The file must lie
        /// under the named root. With no active project the absolute path is used; a file inside
        /// the project gets a project-relative path; a file outside it is first copied into the
        /// project's <c>Geom</c> directory.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult UpdateSource([FromBody] CubeTreeSourceRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            // A path typed against a project directory that has moved is answered first,
            // before the key is checked.
            if(!string.IsNullOrWhiteSpace(request?.RelFile)
                && Roots.MovedFrom(request.RootName, ifProjectDirectory) is { } moved)
                return moved.ToResult();

            if(IndexService.TryGetValue(this, request?.CubeTreeFileKey, out CubeTreeFile cubeTreeFile) is { } br)
                return br;

            // A blank RelFile clears the source without resolving the root.
            if(string.IsNullOrWhiteSpace(request?.RelFile))
            {
                cubeTreeFile.SourceFile = string.Empty;
                return Ok(new { accepted = true, path = string.Empty });
            }

            // A moved project root takes priority over the plain error text.
            if(!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out string root, out string rootError, out ProjectRootMoved rootMoved))
                return rootMoved?.ToResult() ?? BadRequest(new { accepted = false, error = rootError });

            // Backslashes become forward slashes so that Windows-style input combines correctly on
            // any OS. This form is also the one echoed in errors.
            string normalized = request.RelFile.Replace('\\', '/');

            string absolutePath;
            // GetFullPath collapses ".." segments, so the root check below sees the real target.
            // It throws on malformed paths, which are answered here.
            try { absolutePath = Path.GetFullPath(Path.Combine(root, normalized)); }
            catch(Exception e) { return BadRequest(new { accepted = false, error = $"Invalid path: {e.Message}" }); }

            // A path escaping the root is refused.
            if(!Roots.TryHoldUnderRoot(root, absolutePath, PathUtils.PathAccess.Read, out PathUtils.PathRefusal refusal))
                return BadRequest(Roots.PathRefusalBody(refusal, normalized, new { accepted = false, error = "Path escapes the chosen root" }));
            // Existence is tested only after containment, so a path outside the root is refused
            // the same way whether or not the file exists.
            if(!System.IO.File.Exists(absolutePath))
                return BadRequest(new { accepted = false, error = $"File not found: {normalized}" });

            // The active project's directory; empty when no project is active.
            string projectDir = Roots.ProjectDirectoryFor(request.RootName, root);

            // Any failure while copying or assigning is logged and returned as a 400 with its
            // message.
            try
            {
                // No active project — the absolute path is used verbatim.
                if(string.IsNullOrEmpty(projectDir))
                    cubeTreeFile.SourceFile = absolutePath.Replace('\\', '/');
                else if(IsDescendant(projectDir, absolutePath))
                    cubeTreeFile.SourceFile = Path.GetRelativePath(projectDir, absolutePath).Replace('\\', '/');
                else
                {
                    // A file outside the project is copied into the project's Geom directory,
                    // and the returned project-relative path is used.
                    string copiedPath = ProjectFileCopy.CopyIntoProject(
                        Roots, absolutePath, normalized, projectDir, "Geom",
                        out PathUtils.PathRefusal copyRefusal, out string copyRefusalPath);
                    // Null means the copy was refused; copyRefusal and copyRefusalPath say why.
                    if(copiedPath == null)
                        return BadRequest(Roots.PathRefusalBody(copyRefusal, copyRefusalPath, new { accepted = false, error = "Path escapes the chosen root" }));
                    cubeTreeFile.SourceFile = copiedPath;
                }

                // BaseDirectory changes only when a project is active, so a project-relative
                // SourceFile resolves against projectDir. An absolute path leaves the previous
                // BaseDirectory in place.
                if(!string.IsNullOrEmpty(projectDir))
                    cubeTreeFile.BaseDirectory = projectDir;

                // Reports the path exactly as it was stored.
                return Ok(new { accepted = true, path = cubeTreeFile.SourceFile });
            }
            catch(Exception e)
            {
                Logger.LogError(e, "CubeTreeFile UpdateSource failed");
                return BadRequest(new { accepted = false, error = e.Message });
            }
        }

        /// <summary>
        /// Case-insensitive containment test, in which equal paths also count. Both sides are made
        /// absolute first.
        /// </summary>
        private static bool IsDescendant(string root, string candidate)
        {
            // Trailing separators are removed so that exactly one can be appended. Root "/p/a"
            // then matches "/p/a/x" but not the sibling "/p/ab/x".
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidateFull = Path.GetFullPath(candidate);
            return candidateFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidateFull + Path.DirectorySeparatorChar, rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
