/*
 * Serves the loaded project's step color trees over HTTP: listing and reading them, writing,
 * removing and copying them, checking a tree from the body, and previewing a tree's totals over
 * the cutter location strip. Reads take the project and its tree list from the project service as
 * they stand. Each write takes the step definition edit lock, works on a null-free copy of the
 * tree list, assigns that copy back to the project, refreshes the step variables and then checks
 * the written tree, collecting messages that are mapped to shell DTOs in the response. Request
 * bodies become model trees through ToTree, ToNodes and ToCondition, which stop at the first
 * malformed part; ProblemRefusal then applies the tree's own problem check. Previews share one
 * static cancellation gate, so a newer preview stops the one still scanning.
 */
using Hi.Common.Messages;
using Hi.Coloring;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Parallels;
using SyleMex_webservice.Common;
using SyleMex_webservice.Environments;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Xml;
using System.Reflection;
using System.Globalization;

namespace SyleMex_webservice.Execution;

/// <summary>
/// The project's step color trees: listing, reading, writing, removing,
/// copying built-in trees into the project, checking a tree, and previewing
/// a tree's result over the cutter location strip.
/// </summary>
[ApiController]
[Route("api/execution/step-color-trees")]
[HeldToProjectGeneration]
public class StepColorTreeController : ControllerBase
{
    /// <summary>
    /// Holds the loaded project, its tree and variable lists, the edit lock, the strip and the
    /// compile, check and scan calls that every endpoint goes through.
    /// </summary>
    private readonly LocalProjectService _projectService;
    private readonly PresentCatalogService _presentCatalogService;
    private readonly UserService _userService;
    private readonly ILogger<StepColorTreeController> _logger;

    /// <summary>
    /// The four services come from dependency injection, and the constructor only stores them.
    /// </summary>
    public StepColorTreeController(
        LocalProjectService projectService,
        PresentCatalogService presentCatalogService,
        UserService userService,
        ILogger<StepColorTreeController> logger)
    {
        _projectService = projectService;
        _presentCatalogService = presentCatalogService;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Whether the user service enables physics; without it, physics keys are hidden.
    /// </summary>
    private bool EnablePhysics => _userService?.EnablePhysics == true;

    /// <summary>
    /// True only when physics is off and the key is a physics key; it is handed to each
    /// CheckStepColorTree call as the predicate for hidden keys.
    /// </summary>
    private bool IsHiddenKey(string key)
        => !EnablePhysics && StepPhysicsKeys.IsPhysics(key);

    /// <summary>
    /// The state names Describe reports for a project tree, chosen there in a fixed order of
    /// priority; DescribeBuiltIn always reports the registered state.
    /// </summary>
    private const string StateRegistered = "registered";
    private const string StateRefused = "refused";
    private const string StateUnreadable = "unreadable";
    private const string StateKeyTaken = "keyTaken";
    private const string StateKeyRepeated = "keyRepeated";
    /// <summary>
    /// The origin names: project trees carry OriginProject, and built-in trees carry OriginBuiltIn
    /// together with ReadOnly set.
    /// </summary>
    private const string OriginProject = "project";
    private const string OriginBuiltIn = "builtIn";
    /// <summary>
    /// The node kind names used in output DTOs and also matched, after lowercasing, against the
    /// kind in request bodies.
    /// </summary>
    private const string KindLeaf = "leaf";
    private const string KindGroup = "group";
    /// <summary>
    /// The condition join names; ToCondition also treats a null or empty join as all.
    /// </summary>
    private const string JoinAll = "all";
    private const string JoinAny = "any";
    /// <summary>
    /// The preview range names: only a request range equal to "display", in any letter case, scans
    /// the display range, and anything else, including null, scans the whole strip.
    /// </summary>
    private const string RangeAll = "all";
    /// <summary>
    /// The key given to a body tree in Preview when the body names no key of its own.
    /// </summary>
    private const string PreviewKey = "preview";
    private const string RangeDisplay = "display";
    /// <summary>
    /// The kinds reported for a key option, picked in KeyOptions in the order text, bool, enum,
    /// quantity.
    /// </summary>
    private const string KindQuantity = "quantity";
    private const string KindBool = "bool";
    private const string KindText = "text";
    private const string KindEnum = "enum";
    /// <summary>
    /// The sources reported for a key option, picked by SourceOf.
    /// </summary>
    private const string SourceBuiltIn = "builtIn";
    private const string SourceProjectVariable = "projectVariable";
    private const string SourceSession = "session";
    private const string SourceTraining = "training";
    /// <summary>
    /// The identifier of the configuration warning raised when a delete leaves the color index's
    /// key with nothing defined under it; it is used both in the message and in the log line.
    /// </summary>
    private const string DeleteInspectingKeyId = "StepColorTree-Delete--InspectingKey";

    /// <summary>
    /// The keys of the step properties whose type is bool, found by reflection
    /// over the model's properties.
    /// </summary>
    private static readonly HashSet<string> BoolKeys = typeof(MachiningStep)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.PropertyType == typeof(bool) || p.PropertyType == typeof(bool?))
        .Select(p => p.Name)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The text of the warning identified by DeleteInspectingKeyId, reported together with it.
    /// </summary>
    private const string DeleteInspectingKeyText =
        "The color tree removed was the color index. The key is kept: the charts and the 3D view show no value until a tree or a step variable is defined under it again, and the next play names it as unresolved.";

    /// <summary>
    /// The built-in and project color trees, the color tree keys the
    /// registry holds without a project tree, and the step keys to choose among,
    /// with names in the requested language and their unit labels and scales.
    /// </summary>
    [HttpGet]
    public IActionResult GetStepColorTrees()
    {
        // Any exception is logged and answered with 500 and its message, as in every endpoint
        // here.
        try
        {
            // The generation is read before the lists are built, so the response carries the
            // generation that was current when the listing began.
            var generation = _projectService.StepPropertiesGeneration;
            var project = _projectService.MachiningProject;
            if (project == null)
            {
                // A missing project is answered with 200 and the error payload, not with a 4xx
                // status.
                return Ok(ApiError.NoProjectLoaded());
            }

            var lang = _presentCatalogService.ResolveLanguage(Request);

            // The project trees come from Describe, and the built-in ones from the registered
            // built-in keys; a key for which BuiltInStepColorTrees.New returns null is left out of
            // the list.
            var project_trees = Describe(project);
            var builtIn_trees = BuiltInTreeKeysRegistered()
                .Select(k => DescribeBuiltIn(k, lang))
                .Where(t => t != null)
                .ToList();

            // Ordinal key sets and ordering are used throughout, so keys that differ only in
            // letter case count as different keys.
            var projectTreeKeys = project_trees.Select(t => t.Key).ToHashSet(StringComparer.Ordinal);
            // The registry is copied to an array once, and both the snippets and KeyOptions read
            // that copy; a null dictionary becomes an empty array.
            var registry = _projectService.StepPropertyAccessDictionary?.ToArray()
                           ?? Array.Empty<KeyValuePair<string, PropertyAccess<MachiningStep>>>();
            // The snippets are the color tree keys the registry holds that are neither a project
            // tree nor a built-in tree. Each snippet carries its leaves when the service can
            // return a compiled tree for the key, and an empty list otherwise. For example, with
            // project tree "A" and registry color tree keys "A" and "B", only "B" is listed.
            var snippets = registry
                .Where(entry => _projectService.IsStepColorTreeKey(entry.Key)
                             && !projectTreeKeys.Contains(entry.Key)
                             && !_projectService.IsBuiltInStepColorTreeKey(entry.Key))
                .OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => new
                {
                    key = entry.Key,
                    name = entry.Value?.PresentAttribute?.Name ?? entry.Key,
                    leaves = _projectService.TryGetStepColorTree(entry.Key, out var compiled)
                        ? Leaves(compiled) : new List<object>(),
                })
                .ToArray();

            // The chartTrees field holds the built-in trees and the trees field holds the
            // project's own, each item describing one tree.
            return Ok(new
            {
                ok = true,
                stepPropertiesGeneration = generation,
                enablePhysics = EnablePhysics,
                inspectingKey = _projectService.InspectingKey,
                chartTrees = builtIn_trees,
                trees = project_trees,
                snippets,
                keyOptions = KeyOptions(project, registry, lang),
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing color trees");
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// One color tree by its key and occurrence; a built-in tree when the
    /// project holds none under the key.
    /// </summary>
    [HttpGet("{key}")]
    public IActionResult GetStepColorTree(string key, [FromQuery] int? occurrence = null)
    {
        try
        {
            var generation = _projectService.StepPropertiesGeneration;
            var project = _projectService.MachiningProject;
            if (project == null)
            {
                return Ok(ApiError.NoProjectLoaded());
            }

            // A project tree is matched by key and occurrence, where an absent occurrence means 0.
            // A built-in tree is the fallback only when the occurrence is absent or 0 and the key
            // is built-in. For example, occurrence=1 on a built-in key that has no project tree
            // gives 404.
            var tree = Describe(project).FirstOrDefault(t => t.Key == key && t.Occurrence == (occurrence ?? 0))
                ?? (occurrence.GetValueOrDefault() == 0 && _projectService.IsBuiltInStepColorTreeKey(key)
                    ? DescribeBuiltIn(key, _presentCatalogService.ResolveLanguage(Request))
                    : null);
            if (tree == null)
            {
                return NotFound(NotFoundPayload(key));
            }

            return Ok(new { ok = true, tree, stepPropertiesGeneration = generation });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading color tree {Key}", key);
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Writes a color tree and checks it. A changed key renames the tree and
    /// moves the references to the old key when no other tree or step variable
    /// still holds it. When only names and hues change, the tree is updated in
    /// place without refreshing the step variables.
    /// </summary>
    [HttpPut("{key}")]
    public IActionResult PutStepColorTree(string key, [FromBody] StepColorTreeDto? request, [FromQuery] int? occurrence = null)
    {
        try
        {
            // Only a null body is refused here; the fields inside the body are checked in ToTree.
            if (request == null)
            {
                return BadRequest(new { ok = false, error = "The body is required." });
            }

            // Checked early to answer quickly, and checked again inside the lock, because the
            // project can change in between.
            if (_projectService.MachiningProject == null)
            {
                return BadRequest(ApiError.NoProjectLoaded());
            }

            // A built-in key is refused only while the project holds no tree of its own under that
            // key. A project tree under a built-in key, which Describe reports as keyTaken, can
            // still be written and renamed away.
            if (_projectService.IsBuiltInStepColorTreeKey(key)
                && !(_projectService.MachiningProject.StepColorTreeList?.Any(t => t != null && t.Key == key) == true))
            {
                return Conflict(BuiltInPayload(key));
            }

            // A body without a key keeps the path key, so KeyRefusal then checks the path key
            // itself; a rename is checked on the new key.
            var newKey = request.Key ?? key;
            if (KeyRefusal(newKey) is { } keyRefusal)
            {
                return BadRequest(keyRefusal);
            }

            // ToTree returns null together with the refusal payload at the first malformed field.
            var tree = ToTree(request, newKey, out var malformed);
            if (malformed != null)
            {
                return BadRequest(malformed);
            }

            // This first pass refuses on the tree exactly as parsed, before any lock is taken.
            if (ProblemRefusal(tree) is { } refusal)
            {
                return BadRequest(refusal);
            }

            // Messages from the written tree's check go to writeMessages, while housekeeping
            // collects the refresh messages, which are filtered after the lock is released.
            var writeMessages = new MessageCollector();
            var housekeeping = new MessageCollector();
            bool inPlace;
            int position;
            MachiningProject project;
            // All reads and the reassignment of the tree list happen under StepDefinitionEditLock,
            // which Delete and Copy take as well, so concurrent writes cannot interleave on the
            // list.
            lock (_projectService.StepDefinitionEditLock)
            {
                project = _projectService.MachiningProject;
                if (project == null)
                {
                    return BadRequest(ApiError.NoProjectLoaded());
                }
                // The working list drops nulls and is assigned back to the project at the end, so
                // a write also removes any null entries from the stored list.
                var trees = project.StepColorTreeList?.Where(t => t != null).ToList()
                            ?? new List<StepColorTree>();
                var variables = project.StepVariableList?.Where(v => v != null && !string.IsNullOrEmpty(v.Key)).ToList()
                                ?? new List<StepVariable>();

                // If-None-Match: * turns the PUT into a create-only write: a 412 is returned when
                // any tree already holds the path key.
                if (Request.Headers.IfNoneMatch.Any(v => v?.Trim() == "*")
                    && trees.Exists(t => t.Key == key))
                {
                    return StatusCode(StatusCodes.Status412PreconditionFailed, KeyRepeatedPayload(key, variable: false));
                }

                // with more than one tree under the key, the write must name its occurrence
                if (occurrence == null && trees.Count(t => t.Key == key) > 1)
                {
                    // For example, with two trees "A", a PUT to "A" that names no occurrence gets
                    // 409; with one tree or none, occurrence 0 is taken.
                    return Conflict(new
                    {
                        ok = false,
                        error = "StepColorTreeKeyRepeated",
                        message = "The project has more than one color tree [" + key + "]: name the one to change by its occurrence, as GET numbers them.",
                        args = new { key },
                    });
                }

                // A negative index means the project has no such occurrence of the key, and the
                // write then appends a new tree at the end of the list.
                var targetIndex = ProjectKeyReferences.IndexOfOccurrence(trees, t => t.Key, key, occurrence ?? 0);
                var rename = newKey != key;
                // A rename, or a write that names an occurrence, needs an existing target; a plain
                // PUT to a key that is absent creates the tree.
                if ((rename || occurrence != null) && targetIndex < 0)
                {
                    return NotFound(NotFoundPayload(key));
                }

                // A new or renamed key must be free among both the trees and the step variables;
                // overwriting a tree under its own key skips these checks.
                if ((rename || targetIndex < 0) && trees.Exists(t => t.Key == newKey))
                {
                    return Conflict(KeyRepeatedPayload(newKey, variable: false));
                }
                // A step variable under the key is reported with its own message, because
                // KeyRepeatedPayload is called with variable set to true.
                if ((rename || targetIndex < 0) && variables.Exists(v => v.Key == newKey))
                {
                    return Conflict(KeyRepeatedPayload(newKey, variable: true));
                }

                // the counter never drops below the replaced tree's, the body's, or the tree's own
                var replaced = targetIndex < 0 ? null : trees[targetIndex];
                // When a tree is created, the floor is 1. For example, if the replaced tree's
                // clone has NextId 12, the body sends 5 and the parsed tree holds 5, then 12 is
                // kept; a body NextId of 0 falls outside InRange and counts as 1.
                var derivedNext = replaced?.Clone().NextId ?? 1;
                tree.NextId = Math.Max(Math.Max(derivedNext, InRange(request.NextId) ?? 1), tree.NextId);

                // The tree is checked a second time because its NextId has been changed since the
                // first check.
                if (ProblemRefusal(tree) is { } valuesRefusal)
                {
                    return BadRequest(valuesRefusal);
                }

                // The project holds a clone, not the tree built from the body, and both the
                // appearance update and the check use that clone.
                var stored = tree.Clone();
                // The position is the stored tree's index in the null-free list, and the response
                // later finds the tree by this position in Describe, which numbers trees the same
                // way.
                position = targetIndex < 0 ? trees.Count : targetIndex;
                if (targetIndex < 0) trees.Add(stored); else trees[targetIndex] = stored;

                // the old key's references move only when nothing else holds that key any more
                var movesKey = rename
                               && !StepPresentCatalog.IsBuiltInKey(key)
                               && !trees.Exists(t => t.Key == key)
                               && !variables.Exists(v => v.Key == key);
                // The old key's references move only on a rename from a non-built-in key that no
                // remaining tree and no step variable holds. For example, renaming one of two
                // trees "A" leaves the other tree's references to "A" where they are.
                project.StepColorTreeList = trees;

                // The write counts as in place only when it is not a rename, its target exists and
                // is occurrence 0 under the key, and the service accepts an appearance-only
                // update. The && operator short-circuits, so TryUpdateStepColorTreeAppearance is
                // called only when the earlier conditions hold, and a false result falls back to
                // the full refresh.
                inPlace = !rename
                          && targetIndex >= 0
                          && targetIndex == ProjectKeyReferences.IndexOfOccurrence(trees, t => t.Key, key, 0)
                          && _projectService.TryUpdateStepColorTreeAppearance(key, stored);
                if (!inPlace)
                {
                    // The references are moved before the step variables are refreshed, and the
                    // displayed key is added after the refresh.
                    if (movesKey)
                    {
                        ProjectKeyReferences.Rename(_projectService, project, key, newKey);
                    }
                    _projectService.RefreshStepVariables(housekeeping);
                    if (movesKey)
                    {
                        ProjectKeyReferences.AddDisplayedKey(_userService, _logger, key, newKey);
                    }
                }

                // The check runs on every write, in place or not, and reports through
                // writeMessages with the physics keys hidden when physics is off.
                _projectService.CheckStepColorTree(stored, writeMessages, IsHiddenKey);
            }

            _logger.LogInformation("Color tree [{Key}] {Change}.",
                newKey, newKey != key ? "renamed from [" + key + "]" : inPlace ? "set in place (names and hues)" : "set");

            // the written tree's own project problems are already reported by its check
            foreach (var message in housekeeping.Messages)
            {
                // Only the project-problems messages whose first argument is the written key are
                // dropped, and all other messages pass through. For example, when the write of "A"
                // is followed by a refresh that reports problems for "A" and for "B", only the
                // message for "B" reaches the response.
                if (message.GetId() == "StepColorTree-Project--Problems"
                    && message.GetArgs() is [string problem_key, ..]
                    && problem_key == newKey)
                {
                    continue;
                }
                writeMessages.Report(message);
            }

            // The renamedFrom field is null unless the key changed, and the messages combine the
            // tree's check with the refresh messages that were kept.
            return Ok(new
            {
                ok = true,
                tree = Describe(project).FirstOrDefault(t => t.Position == position && t.Key == newKey),
                inPlace,
                renamedFrom = newKey != key ? key : null,
                messages = SessionSinkDtoMapper.ToShellDtos(writeMessages),
                stepPropertiesGeneration = _projectService.StepPropertiesGeneration,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting color tree {Key}", key);
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Removes a project's tree, or all trees under the key when no occurrence
    /// is named. A built-in tree is not removable. Removing the last tree under
    /// the color index's key leaves a configuration warning.
    /// </summary>
    [HttpDelete("{key}")]
    public IActionResult DeleteStepColorTree(string key, [FromQuery] int? occurrence = null)
    {
        try
        {
            // The removal, the color guide cleanup and the refresh all run under the edit lock,
            // and the warning is raised after the lock is released.
            var writeMessages = new MessageCollector();
            bool removedInspecting;
            MachiningProject project;

            lock (_projectService.StepDefinitionEditLock)
            {
                project = _projectService.MachiningProject;
                if (project == null)
                {
                    return BadRequest(ApiError.NoProjectLoaded());
                }

                var trees = project.StepColorTreeList?.Where(t => t != null).ToList()
                            ?? new List<StepColorTree>();
                // A named occurrence removes only that tree, while without an occurrence RemoveAll
                // removes every tree under the key.
                if (occurrence != null)
                {
                    var at = ProjectKeyReferences.IndexOfOccurrence(trees, t => t.Key, key, occurrence.Value);
                    if (at < 0)
                    {
                        // A missing occurrence on a built-in key that has no project tree is
                        // answered as a refusal of a built-in tree, and otherwise as not found.
                        return _projectService.IsBuiltInStepColorTreeKey(key) && !trees.Exists(t => t.Key == key)
                            ? Conflict(BuiltInPayload(key))
                            : NotFound(NotFoundPayload(key));
                    }
                    trees.RemoveAt(at);
                }
                else if (trees.RemoveAll(t => t.Key == key) == 0)
                {
                    // When nothing was removed, a built-in key gets 409 and any other key gets
                    // 404.
                    return _projectService.IsBuiltInStepColorTreeKey(key)
                        ? Conflict(BuiltInPayload(key))
                        : NotFound(NotFoundPayload(key));
                }

                // Whether the key still names any tree after the removal, which decides both the
                // color guide cleanup and the warning.
                var noneLeft = !trees.Exists(t => t.Key == key);
                // the removed tree's hues are dropped from the color guide
                var keptDictionary = project.DictionaryColorGuide;
                if (noneLeft
                    && keptDictionary != null
                    && keptDictionary.KeyToColorGuide.TryGetValue(key, out var castaway)
                    && castaway is FuncDiscreteColorGuide { IdHues: not null })
                {
                    // A copy of the dictionary is edited and assigned back, rather than removing
                    // the entry from the dictionary the guide holds, and the selected guide is
                    // then refreshed.
                    var keptDictionaryKeys = new Dictionary<string, IColorGuide>(keptDictionary.KeyToColorGuide);
                    keptDictionaryKeys.Remove(key);
                    keptDictionary.KeyToColorGuide = keptDictionaryKeys;
                    keptDictionary.RefreshSelectedColorGuide();
                }
                project.StepColorTreeList = trees;

                // The refresh messages go straight into the response, because no tree is checked
                // here.
                _projectService.RefreshStepVariables(writeMessages);

                // The warning applies only when no tree is left, the key was the color index, and
                // after the refresh the registry holds nothing under the key, such as a step
                // variable defining it.
                removedInspecting = noneLeft
                                    && _projectService.InspectingKey == key
                                    && !_projectService.StepPropertyAccessDictionary.ContainsKey(key);
            }

            if (removedInspecting)
            {
                MessageUtil.ConfigurationWarning(writeMessages, DeleteInspectingKeyId, DeleteInspectingKeyText);
                _logger.LogWarning("{Id}: color tree [{Key}] removed while it was the color index.",
                    DeleteInspectingKeyId, key);
            }

            _logger.LogInformation("Color tree [{Key}] removed.", key);

            // The inspecting field carries the key only when the warning was raised, and null
            // otherwise.
            return Ok(new
            {
                ok = true,
                inspecting = removedInspecting ? key : null,
                messages = SessionSinkDtoMapper.ToShellDtos(writeMessages),
                stepPropertiesGeneration = _projectService.StepPropertiesGeneration,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing color tree {Key}", key);
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Copies a built-in color tree into the project's trees under a key and
    /// a name of its own. An omitted key is the original's with "Copy"
    /// appended, numbered when that is taken too.
    /// </summary>
    [HttpPost("{key}/copy")]
    public IActionResult CopyStepColorTree(
        string key,
        [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] StepColorTreeCopyRequest? request = null)
    {
        try
        {
            // An empty body is allowed and acts as a request with no new key and no name.
            request ??= new StepColorTreeCopyRequest();

            if (_projectService.MachiningProject == null)
            {
                return BadRequest(ApiError.NoProjectLoaded());
            }
            // Only built-in trees can be copied here; a project tree under a key that is not
            // built-in gets 404.
            if (!_projectService.IsBuiltInStepColorTreeKey(key))
            {
                return NotFound(new
                {
                    ok = false,
                    error = "StepColorTreeNotFound",
                    message = "There is no built-in color tree [" + key + "] to copy.",
                    args = new { key },
                });
            }

            var copyName = request.Name;
            // The name is checked before the lock is taken; a null name keeps the built-in tree's
            // own name.
            if (!IsXmlText(copyName))
            {
                return BadRequest(InvalidCharacterPayload("name"));
            }

            // The language picks the built-in tree's texts, such as its name, for the copy.
            var lang = _presentCatalogService.ResolveLanguage(Request);
            var writeMessages = new MessageCollector();
            var housekeeping = new MessageCollector();
            MachiningProject project;
            string newKey;
            lock (_projectService.StepDefinitionEditLock)
            {
                project = _projectService.MachiningProject;
                if (project == null)
                {
                    return BadRequest(ApiError.NoProjectLoaded());
                }
                var trees = project.StepColorTreeList?.Where(t => t != null).ToList()
                            ?? new List<StepColorTree>();
                // The variable keys are read inside the lock, so they belong to the same project
                // state as the tree list.
                var variableKeys = ProjectVariableKeys(project);

                // A default key skips every candidate held by a tree, a step variable, a registry
                // entry or the color index. For example, "Feed" with "FeedCopy" taken gives
                // "FeedCopy2". A new key given in the body is used as sent and is checked below.
                newKey = request.NewKey ?? DefaultCopyKey(key, candidate =>
                    trees.Exists(t => t.Key == candidate)
                    || variableKeys.Contains(candidate)
                    || _projectService.StepPropertyAccessDictionary.ContainsKey(candidate)
                    || candidate == _projectService.InspectingKey);

                // The key checks match PUT's: empty, a slash, a dot segment, a character XML
                // cannot store, or a built-in key.
                if (KeyRefusal(newKey) is { } newKeyRefusal)
                {
                    return BadRequest(newKeyRefusal);
                }
                // refused rather than overwritten: a copy never replaces a tree
                if (trees.Exists(t => t.Key == newKey))
                {
                    // The variable clash is checked only against the step variables, so a registry
                    // key that is neither a tree nor a variable is not refused here.
                    return Conflict(KeyRepeatedPayload(newKey, variable: false));
                }
                if (variableKeys.Contains(newKey))
                {
                    return Conflict(KeyRepeatedPayload(newKey, variable: true));
                }

                // A fresh built-in tree is built in the requested language, and a null result is
                // answered with 404.
                var copy = BuiltInStepColorTrees.New(key, System.Globalization.CultureInfo.GetCultureInfo(lang));
                if (copy == null)
                {
                    return NotFound(NotFoundPayload(key));
                }
                copy.Key = newKey;
                if (copyName != null)
                {
                    copy.Name = copyName;
                }

                // A clone is appended at the end of the list, and the refresh runs before the copy
                // is checked, as in PUT.
                var stored = copy.Clone();
                trees.Add(stored);
                project.StepColorTreeList = trees;

                _projectService.RefreshStepVariables(housekeeping);
                _projectService.CheckStepColorTree(stored, writeMessages, IsHiddenKey);
            }
            _logger.LogInformation("Color tree [{NewKey}] copied from the built-in tree [{Key}].", newKey, key);

            // the copy's own project problems are already reported by its check
            foreach (var message in housekeeping.Messages)
            {
                // The same filter as in PUT: the copy's own project-problems messages are left
                // out.
                if (message.GetId() == "StepColorTree-Project--Problems"
                    && message.GetArgs() is [string problem_key, ..]
                    && problem_key == newKey)
                {
                    continue;
                }
                writeMessages.Report(message);
            }

            // The Location header escapes the key for use in the URL. The tree is the one under
            // the new key at occurrence 0, which the key checks above make the only tree under
            // that key.
            return Created("/api/execution/step-color-trees/" + Uri.EscapeDataString(newKey), new
            {
                ok = true,
                tree = Describe(project).LastOrDefault(t => t.Key == newKey && t.Occurrence == 0),
                messages = SessionSinkDtoMapper.ToShellDtos(writeMessages),
                stepPropertiesGeneration = _projectService.StepPropertiesGeneration,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error copying the built-in color tree {Key}", key);
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// The key with "Copy", "Copy2"... appended, the first one not taken.
    /// </summary>
    private static string DefaultCopyKey(string key, Func<string, bool> taken)
    {
        // The first candidate carries no number and the next one is "Copy2", so "Copy1" never
        // appears. The loop ends only when the taken predicate returns false for a candidate.
        var count = 1;
        while (true)
        {
            var candidate = count == 1 ? key + "Copy" : key + "Copy" + count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!taken(candidate))
            {
                return candidate;
            }
            count++;
        }
    }

    /// <summary>
    /// Checks a color tree without storing it, returning its problems,
    /// the check's messages and the keys the tree references.
    /// </summary>
    [HttpPost("check")]
    [ProjectGenerationComparedOnArrival]
    public IActionResult Check([FromBody] StepColorTreeDto? request)
    {
        try
        {
            // Nothing is stored here; the body is parsed and checked against the current project.
            if (request == null)
            {
                return BadRequest(new { ok = false, error = "The body is required." });
            }

            if (_projectService.MachiningProject == null)
            {
                return BadRequest(ApiError.NoProjectLoaded());
            }

            // Unlike PUT, no KeyRefusal or ProblemRefusal is applied here: the problems come back
            // in the response instead of refusing the request.
            var tree = ToTree(request, request.Key, out var malformed);
            if (malformed != null)
            {
                return BadRequest(malformed);
            }

            var messages = new MessageCollector();
            // The check hides the physics keys through IsHiddenKey, as the writes do.
            _projectService.CheckStepColorTree(tree, messages, IsHiddenKey);

            // The problems include those that do not refuse a write, each with its Refuses flag.
            return Ok(new
            {
                ok = true,
                problems = tree.FindProblems().Select(ToDto).ToList(),
                messages = SessionSinkDtoMapper.ToShellDtos(messages),
                referencedKeys = tree.GetReferencedKeys(),
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking a color tree");
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Computes a color tree's result over the strip: the body's tree, or the
    /// tree under the body's key. Reports the totals per leaf over the whole
    /// strip or the display range, and the trace of one step: the named step
    /// index, or the selected position. A newer preview cancels a running one.
    /// </summary>
    [HttpPost("preview")]
    [ProjectGenerationComparedOnArrival]
    public IActionResult Preview([FromBody] StepColorTreePreviewRequest? request)
    {
        // The gate is declared outside the try so that the finally block can release it.
        CancellationTokenSource? gate = null;
        try
        {
            if (request == null)
            {
                return BadRequest(new { ok = false, error = "The body is required." });
            }
            if (_projectService.MachiningProject == null)
            {
                return BadRequest(ApiError.NoProjectLoaded());
            }

            Hi.MachiningProcs.StepColorTree? tree;
            CompiledStepColorTree? compiled;
            // A body tree takes precedence over a key. It is parsed and refused like a PUT body,
            // then cloned and compiled on its own, without being stored.
            if (request.Tree != null)
            {
                tree = ToTree(request.Tree, string.IsNullOrEmpty(request.Tree.Key) ? PreviewKey : request.Tree.Key, out var malformed);
                if (malformed != null)
                {
                    return BadRequest(malformed);
                }
                if (ProblemRefusal(tree) is { } refusal)
                {
                    return BadRequest(refusal);
                }
                // The clone is what gets compiled, and a null compile result is reported as a
                // malformed node at the "nodes" path.
                tree = tree.Clone();
                compiled = _projectService.CompileStepColorTree(tree);
                if (compiled == null)
                {
                    return BadRequest(new
                    {
                        ok = false,
                        error = "StepColorTreeNodeMalformed",
                        message = "The tree does not compile.",
                        args = new { path = "nodes", reason = "compile" },
                    });
                }
            }
            else if (!string.IsNullOrEmpty(request.Key))
            {
                // A named tree uses the service's compiled tree. The source tree used for names is
                // a fresh built-in tree or the project's first tree under the key, and it may be
                // null, which NodeNames accepts.
                if (!_projectService.TryGetStepColorTree(request.Key, out compiled))
                {
                    return NotFound(NotFoundPayload(request.Key));
                }

                tree = _projectService.IsBuiltInStepColorTreeKey(request.Key)
                    ? BuiltInStepColorTrees.New(request.Key, System.Globalization.CultureInfo.GetCultureInfo(
                        _presentCatalogService.ResolveLanguage(Request)))
                    : _projectService.MachiningProject?.StepColorTreeList
                        ?.FirstOrDefault(t => t != null && t.Key == request.Key);
            }
            else
            {
                // A body with neither a tree nor a key is refused.
                return BadRequest(new { ok = false, error = "The body needs a tree or a key." });
            }

            // The strip may be null; the step lookup and the range then fall back to an empty
            // strip.
            var clStrip = _projectService.ClStrip;

            // a named step must have its position and its machining step built
            ClStripPos? stripPos;
            // The cast to uint rejects negative indexes and indexes that are too large in one
            // comparison; for example, -1 becomes a large unsigned value and yields no position.
            // The count and the position are read under one read lock, so they match each other.
            if (request.StepIndex is { } stepIndex)
            {
                var stripPosCount = 0;
                stripPos = null;
                if (clStrip != null)
                {
                    using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
                    {
                        stripPosCount = clStrip.StripPoses.Count;
                        stripPos = (uint)stepIndex < (uint)stripPosCount
                            ? clStrip.GetStripPos(stepIndex, true)
                            : null;
                    }
                }
                // A step is missing when there is no position, or when the position has no
                // machining step.
                if (stripPos?.MachiningStep == null)
                {
                    // An index that is exactly the next one to be built gets the not-built-yet
                    // refusal, which also says whether a run is in progress.
                    if (stripPos == null && StepNotBuiltYet.IsNextIndex(_projectService, stepIndex, stripPosCount))
                    {
                        var busy = StepNotBuiltYet.IsRunning(_projectService);
                        return BadRequest(new
                        {
                            ok = false,
                            error = "StepColorTreeStepNotBuiltYet",
                            message = StepNotBuiltYet.Message(stepIndex, busy),
                            args = new { index = stepIndex, length = stripPosCount, running = busy },
                        });
                    }
                    // The message depends on the case: an empty strip, a position without a step,
                    // worded for review or not, or an index beyond the strip's count.
                    return BadRequest(new
                    {
                        ok = false,
                        error = "StepColorTreeNoStep",
                        message = stripPosCount == 0
                            ? "There is no step to read: play the mission first."
                            : stripPos != null
                                ? _projectService.NcResultReview != null
                                    ? StepNotBuiltYet.PositionWithoutStepInReviewMessage(stepIndex)
                                    : StepNotBuiltYet.PositionWithoutStepMessage(stepIndex)
                                : $"The strip has no step {stepIndex} (it has {stripPosCount}).",
                        args = new { index = stepIndex, length = stripPosCount },
                    });
                }
            }
            else
            {
                // Without a step index, the strip's selected position is traced, and with no
                // selection the response carries a null step.
                stripPos = clStrip?.GetSelectedPos();
            }

            // "display" scans the strip's display range, anything else the whole strip
            var displayOnly = string.Equals(request.Range, RangeDisplay, StringComparison.OrdinalIgnoreCase);
            // The bounds are read under the read lock. Display bounds are clamped into 0..length,
            // and last is raised to begin if it falls below it. For example, with length 100,
            // display begin -5 and display end 120, the range is 0..100; a null strip gives 0..0.
            var length = 0;
            int begin = 0, last = 0;
            if (clStrip != null)
            {
                using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
                {
                    length = clStrip.StripPoses.Count;
                    begin = displayOnly ? Math.Max(0, clStrip.GetDispBegin()) : 0;
                    last = displayOnly ? Math.Min(length, clStrip.AbsDispEnd) : length;
                    if (last < begin)
                    {
                        last = begin;
                    }
                }
            }

            // one preview at a time: a newer one cancels the previous
            gate = new CancellationTokenSource();
            // The exchange publishes this gate in the static field and returns the previous one,
            // which is cancelled and disposed; an ObjectDisposedException from a source already
            // disposed is ignored.
            var cancel = gate.Token;
            var previous = Interlocked.Exchange(ref previewGate, gate);
            if (previous != null)
            {
                try { previous.Cancel(); } catch (ObjectDisposedException) { }
                try { previous.Dispose(); } catch (ObjectDisposedException) { }
            }

            StepColorTreeScan scan;
            // The linked token stops the scan either when a newer preview cancels the gate or when
            // the client aborts the request; the linked source is disposed as soon as the scan
            // returns.
            using (var scanCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel, HttpContext.RequestAborted))
            {
                scan = _projectService.ScanStepColorTree(compiled, begin, last,
                    scanCancel.Token);
            }

            // An incomplete scan caused by the client's abort gets status 499, and any other
            // incomplete scan gets 409.
            if (!scan.Completed)
            {
                if (HttpContext.RequestAborted.IsCancellationRequested)
                {
                    return new StatusCodeResult(StatusCodes.Status499ClientClosedRequest); // client closed request
                }
                return Conflict(new
                {
                    ok = false,
                    error = "StepColorTreePreviewSuperseded",
                    message = "A newer preview took over, or the strip changed under this one; it was stopped.",
                });
            }

            // The names are built only after the scan completes, and are used for the leaves of
            // both the step and the scan.
            var names = NodeNames(tree, compiled);

            object? step = null;
            var machiningStep = stripPos?.MachiningStep;

            // The trace's values are paired with the compiled keys by index, and NaN fills in
            // where the trace holds fewer values than there are keys.
            if (machiningStep != null)
            {
                var trace = _projectService.ReadStepColorTreeTrace(compiled, machiningStep);

                step = new
                {
                    index = stripPos.Index,
                    leafId = trace.LeafId,
                    leafName = trace.LeafId is { } trace_leaf_id && names.TryGetValue(trace_leaf_id, out var named)
                        ? named.name : null,
                    value = trace.LeafValue,
                    values = compiled.Keys.Select((k, i) => new { key = k, value = i < trace.Values.Count ? trace.Values[i] : double.NaN }).ToList(),
                    visits = trace.Visits.Select(v => new
                    {
                        id = v.Id,
                        name = names.TryGetValue(v.Id, out var visited) ? visited.name : null,
                        kind = v.IsLeaf ? KindLeaf : KindGroup,
                        held = v.Held,
                    }).ToList(),
                    error = trace.Error,
                };
            }

            // The ratios divide by the seconds of all leaves plus the seconds without a value, and
            // are 0 when that total is 0. For example, leaves of 30 s and 10 s with 10 s without a
            // value give a total of 50 s and ratios of 0.6, 0.2 and 0.2.
            double scan_totalSeconds = scan.Leaves.Sum(l => l.Seconds) + scan.NoValueSeconds;

            // The time per step is reported as 0 when no step was scanned, which avoids dividing
            // by zero.
            return Ok(new
            {
                ok = true,
                step,
                scan = new
                {
                    range = displayOnly ? RangeDisplay : RangeAll,
                    scan.Begin,
                    scan.End,
                    scan.ScannedSteps,
                    leaves = scan.Leaves.Select(l => new
                    {
                        id = l.Id,
                        name = names.TryGetValue(l.Id, out var mined) ? mined.name : null,
                        scanCount = l.Steps,
                        totalSeconds = l.Seconds,
                        ratio = scan_totalSeconds > 0 ? l.Seconds / scan_totalSeconds : 0,
                        firstStepIndex = l.FirstStepIndex,
                    }).ToList(),
                    noValue = new
                    {
                        steps = scan.NoValueSteps,
                        seconds = scan.NoValueSeconds,
                        ratio = scan_totalSeconds > 0 ? scan.NoValueSeconds / scan_totalSeconds : 0,
                    },
                    faultedSteps = scan.FaultedSteps,
                    skippedPositions = scan.SkippedPositions,
                },
                microsecondsPerStep = scan.ScannedSteps > 0 ? scan.ElapsedSeconds * 1e6 / scan.ScannedSteps : 0,
                elapsedMs = scan.ElapsedSeconds * 1000,
                storeReads = scan.StoreReads,
                inspectingKey = _projectService.InspectingKey,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error previewing a color tree");
            return StatusCode(StatusCodes.Status500InternalServerError, new { ok = false, error = ex.Message });
        }
        finally
        {
            // dispose this preview's gate unless a newer preview already took it over
            if (gate != null && Interlocked.CompareExchange(ref previewGate, null, gate) == gate)
            {
                // When a newer preview has taken the field, CompareExchange leaves it alone, and
                // that preview has already cancelled and disposed this gate.
                gate.Dispose();
            }
        }
    }

    /// <summary>
    /// The node names by identifier: the compiled leaves' names, overridden
    /// by the source tree's node names where a source is given.
    /// </summary>
    private static Dictionary<int, (string name, bool leaf)> NodeNames(StepColorTree? source, CompiledStepColorTree compiled)
    {
        // The compiled leaves' names go in first, and the source's nodes then overwrite them by
        // identifier, so a source name wins wherever both have the same identifier.
        var names = new Dictionary<int, (string name, bool leaf)>();

        foreach (var leaf in compiled.Leaves)
        {
            names[leaf.Id] = (leaf.Name, true);
        }
        // The walk is recursive into the groups' children, skips null nodes, and marks a node as a
        // leaf by its type.
        void Add(IEnumerable<StepColorNode>? nodes)
        {
            foreach (var node in nodes ?? Array.Empty<StepColorNode>())
            {
                if (node == null)
                {
                    continue;
                }
                names[node.Id] = (node.Name, node is StepColorLeaf);
                if (node is StepColorGroup group)
                {
                    Add(group.Children);
                }
            }
        }
        // A clone of the source is walked, not the source itself.
        if (source != null)
        {
            var numbered = source.Clone();
            Add(numbered.Nodes);
        }
        return names;
    }


    /// <summary>
    /// The project's trees in their order, each with its occurrence under its
    /// key, its state, its leaves compiled from a numbered clone, its
    /// referenced keys and its problems.
    /// </summary>
    private List<StepColorTreeItem> Describe(MachiningProject project)
    {
        // Null trees are dropped before indexing, so Position is the index in the null-free list,
        // the same index PUT computes.
        var trees = project.StepColorTreeList?.Where(t => t != null).ToList()
                    ?? new List<StepColorTree>();
        // A tree under a step variable's key is reported as keyRepeated.
        var variableKeys = project.StepVariableList?
            .Where(v => v != null && !string.IsNullOrEmpty(v.Key))
            .Select(v => v.Key)
            .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        var inspecting = _projectService.InspectingKey;

        // The occurrence counts trees per key in list order: the first tree under a key is 0, the
        // second is 1, and so on.
        var orders = new Dictionary<string, int>(StringComparer.Ordinal);
        var items = new List<StepColorTreeItem>();

        for (var i = 0; i < trees.Count; i++)
        {
            var tree = trees[i];
            // A tree with an empty key is skipped, but it still takes up its index, so the
            // following trees keep their positions.
            if (string.IsNullOrEmpty(tree.Key))
            {
                continue;
            }
            var occurrence = orders.GetValueOrDefault(tree.Key);
            orders[tree.Key] = occurrence + 1;

            // The clone is what gets compiled and turned into leaves, and its NextId is the
            // counter that is reported.
            var numbered = tree.Clone();
            var problems = tree.FindProblems();
            var refused = problems.Any(p => p.Refuses);
            // A readable tree with no refusing problem that still fails to compile takes its
            // problems from the clone and is marked refused.
            if (!refused && tree.UnreadableSource == null && numbered.Compile() == null)
            {
                problems = numbered.FindProblems();
                refused = true;
            }
            // The first matching state wins: a built-in key, then a repeated key or a later
            // occurrence, then an unreadable tree, then a refused one. For example, a second tree
            // "A" that also fails to compile is reported as keyRepeated.
            var state =
                StepPresentCatalog.IsBuiltInKey(tree.Key) ? StateKeyTaken :
                variableKeys.Contains(tree.Key) || occurrence > 0 ? StateKeyRepeated :
                tree.UnreadableSource != null ? StateUnreadable :
                refused ? StateRefused : StateRegistered;
            items.Add(new StepColorTreeItem
            {
                Key = tree.Key,
                Occurrence = occurrence,
                Position = i,
                Name = tree.Name,
                Origin = OriginProject,
                State = state,
                Inspected = occurrence == 0 && tree.Key == inspecting && !StepPresentCatalog.IsBuiltInKey(tree.Key),
                Tree = ToDto(HasUnnumberedNode(tree) ? numbered : tree, nextId: numbered.NextId),
                Leaves = Leaves(numbered),
                ReferencedKeys = tree.GetReferencedKeys().ToList(),
                Problems = problems.Select(ToDto).ToList(),
            });
        }

        return items;
    }

    /// <summary>
    /// The built-in trees' keys in their order, those the project service
    /// registers as built-in color tree keys.
    /// </summary>
    private IEnumerable<string> BuiltInTreeKeysRegistered()
        => BuiltInStepColorTrees.KeysInOrder
            .Where(_projectService.IsBuiltInStepColorTreeKey);

    /// <summary>
    /// One built-in tree, read-only, in the requested language.
    /// </summary>
    private StepColorTreeItem? DescribeBuiltIn(string key, string lang)
    {
        // A key that BuiltInStepColorTrees.New does not build gives null, which the listing
        // filters out.
        var tree = BuiltInStepColorTrees.New(key, System.Globalization.CultureInfo.GetCultureInfo(lang));
        if (tree == null)
        {
            return null;
        }
        // Position -1 marks a tree that is not in the project's list; the built-in tree is
        // read-only and always reported as registered.
        return new StepColorTreeItem
        {
            Key = key,
            Occurrence = 0,
            Position = -1,
            Name = tree.Name,
            Origin = OriginBuiltIn,
            ReadOnly = true,
            State = StateRegistered,
            Inspected = key == _projectService.InspectingKey,
            Tree = ToDto(tree, nextId: tree.NextId),
            Leaves = Leaves(tree),
            ReferencedKeys = tree.GetReferencedKeys().ToList(),
            Problems = tree.FindProblems().Select(ToDto).ToList(),
        };
    }

    /// <summary>
    /// The refusal of a write to a built-in tree.
    /// </summary>
    private static object BuiltInPayload(string key) => new
    {
        ok = false,
        error = "StepColorTreeBuiltIn",
        message = $"[{key}] is a built-in color tree: it is read-only. Copy it into the project's trees to change it (POST {key}/copy).",
        args = new { key },
    };

    /// <summary>
    /// The key choices for terms are the registry entries with a present attribute, excluding the
    /// color tree keys and, when physics is off, the physics keys, each with a localized name,
    /// unit, kind and source.
    /// </summary>
    private List<StepColorTreeKeyOption> KeyOptions(
        MachiningProject project,
        KeyValuePair<string, PropertyAccess<MachiningStep>>[] registry,
        string lang)
    {
        var physics = EnablePhysics;
        var variableKeys = ProjectVariableKeys(project);
        // The training keys let SourceOf tell training quantities apart from session keys.
        var trainingKeys = Hi.MillingForces.Training.MillingTraining.StepQuantityNames;
        return registry
            .Where(entry => entry.Value?.PresentAttribute != null
                         // no tree's term reads another tree
                         && !_projectService.IsStepColorTreeKey(entry.Key)
                         // without physics, no physics key is listed
                         && (physics || !StepPhysicsKeys.IsPhysics(entry.Key)))
            .Select(entry =>
            {
                // An entry counts as a quantity when it has a quantity function. It is bool when
                // reflection found a bool or bool? property of the same name, and enum when value
                // labels resolve for a quantity that is not bool.
                var isQuantity = entry.Value.GetQuantityFunc != null;
                var isBool = isQuantity && BoolKeys.Contains(entry.Key);
                var valueLabels = isQuantity && !isBool
                    ? _presentCatalogService.ResolveValueLabels(entry.Key, lang)
                    : null;
                return new StepColorTreeKeyOption
                {
                    Key = entry.Key,
                    Name = _presentCatalogService.ResolveName(
                        entry.Key,
                        entry.Value!.PresentAttribute!.Name ?? entry.Key,
                        lang),
                    Unit = entry.Value.PresentAttribute.Unit.ToString(),
                    UnitLabel = SelectedStepInfoService.UnitLabel(entry.Value.PresentAttribute.Unit),
                    Scale = SelectedStepInfoService.UnitScale(entry.Value.PresentAttribute.Unit),
                    Kind = !isQuantity ? KindText : isBool ? KindBool : valueLabels != null ? KindEnum : KindQuantity,
                    ValueLabels = valueLabels,
                    IsPhysics = StepPhysicsKeys.IsPhysics(entry.Key),
                    Source = SourceOf(entry.Key, variableKeys, trainingKeys),
                };
            })
            .OrderBy(option => option.Name, ExecutionChartsController.LocalizedNameOrder(lang))
            .ToList();
    }

    /// <summary>
    /// A tree's leaves: identifier, lane, name, short name, hue in degrees,
    /// whether the hue is automatic, color and value key.
    /// </summary>
    private static List<StepColorLeafDto> Leaves(Hi.MachiningProcs.StepColorTree numbered)
    {
        // The lanes run in reverse of the leaf order: with three leaves, the first gets lane 2 and
        // the last gets lane 0.
        var leaves = numbered.GetLeaves().ToList();
        return leaves.Select((leaf, i) =>
        {
            // The hue from HueOf is scaled by 360 for the degree value and passed unscaled to
            // HslToRgb at full saturation and half lightness for the color.
            var hue = CompiledStepColorTree.HueOf(leaf.Hue_deg, leaf.Id);
            return new StepColorLeafDto
            {
                Id = leaf.Id,
                Lane = leaves.Count - 1 - i,
                Name = leaf.Name,
                ShortName = leaf.ShortName,
                Hue = hue * 360,
                // true when the tree did not set a finite hue on this leaf
                HueAuto = leaf.Hue_deg is not { } leaf_hue || double.IsInfinity(leaf_hue) || double.IsNaN(leaf_hue),
                Color = ExecutionChartsController.HexColor(ColorUtil.HslToRgb(hue, 1, 0.5)),
                ValueKey = leaf.ValueKey,
            };
        }).ToList();
    }

    /// <summary>
    /// The running preview's cancellation source.
    /// </summary>
    private static CancellationTokenSource? previewGate;

    /// <summary>
    /// A compiled tree's leaves: identifier, lane, name, short name, hue in
    /// degrees, color and value key.
    /// </summary>
    private static List<object> Leaves(CompiledStepColorTree compiled)
        => compiled.Leaves.Select(leaf => new
        {
            id = leaf.Id,
            lane = leaf.Lane,
            name = leaf.Name,
            shortName = leaf.ShortName,
            hue = leaf.Hue * 360,
            color = ExecutionChartsController.HexColor(ColorUtil.HslToRgb(leaf.Hue, 1, 0.5)),
            valueKey = leaf.ValueKey,
        }).Cast<object>().ToList();

    /// <summary>
    /// Whether any node of the tree has no identifier yet.
    /// </summary>
    private static bool HasUnnumberedNode(StepColorTree tree)
        => HasUnnumbered(tree.Nodes);

    /// <summary>
    /// The check recurses into groups; a node whose identifier is 0 counts as unnumbered, and a
    /// null node does not.
    /// </summary>
    internal static bool HasUnnumbered(IEnumerable<StepColorNode>? nodes)
        => (nodes ?? Array.Empty<StepColorNode>()).Any(node => node switch
        {
            null => false,
            { Id: 0 } => true,
            StepColorGroup group => HasUnnumbered(group.Children),
            _ => false,
        });

    /// <summary>
    /// The keys of the project's step variables.
    /// </summary>
    internal static HashSet<string> ProjectVariableKeys(MachiningProject? project)
        => project?.StepVariableList?
            .Where(v => v != null && !string.IsNullOrEmpty(v.Key))
            .Select(v => v.Key)
            .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();

    /// <summary>
    /// The first match decides: a built-in key, then a project variable, then a training key, and
    /// session otherwise.
    /// </summary>
    internal static string SourceOf(string key, IReadOnlySet<string> variableKeys, string[] trainingKeys)
        => StepPresentCatalog.IsBuiltInKey(key) ? SourceBuiltIn
            : variableKeys.Contains(key) ? SourceProjectVariable
            : trainingKeys.Contains(key) ? SourceTraining
            : SourceSession;

    /// <summary>
    /// Null nodes are left out; the counter comes from the caller, and an unreadable tree reports
    /// none.
    /// </summary>
    private static StepColorTreeDto ToDto(StepColorTree tree, int nextId)
    {
        return new StepColorTreeDto
        {
            Key = tree.Key,
            Name = tree.Name,
            // an unreadable tree reports no counter
            NextId = tree.UnreadableSource == null ? nextId : null,
            Nodes = (tree.Nodes ?? new List<StepColorNode>()).Where(n => n != null).Select(ToDto).ToList()
        };
    }

    /// <summary>
    /// Identifier 0 is sent as null, a NaN threshold as null and a hue that is not finite as null,
    /// so the editor sees them as absent; a join of Any is written as "any" and any other join as
    /// "all".
    /// </summary>
    private static StepColorNodeDto ToDto(StepColorNode node)
    {
        var leaf = node as StepColorLeaf;
        return new StepColorNodeDto
        {
            Kind = leaf != null ? KindLeaf : KindGroup,
            Id = node.Id != 0 ? node.Id : null,
            Name = node.Name,
            When = node.When == null ? null : new StepColorConditionDto
            {
                Join = node.When.Join == StepColorJoin.Any ? JoinAny : JoinAll,
                Terms = (node.When.Terms ?? new List<StepColorTerm>()).Where(t => t != null).Select(t => new StepColorTermDto
                {
                    Key = t.Key,
                    Op = OpName(t.Op),
                    Threshold = double.IsNaN(t.Threshold) ? null : t.Threshold,
                }).ToList(),
            },
            Hue = leaf?.Hue_deg is { } hue && double.IsFinite(hue) ? hue : null,
            ValueKey = leaf?.ValueKey,
            ShortName = leaf?.ShortName,
            Children = node is StepColorGroup group
                ? (group.Children ?? new List<StepColorNode>()).Where(c => c != null).Select(ToDto).ToList()
                : null,
        };
    }

    /// <summary>
    /// A problem's code, path and Refuses flag are copied as they are.
    /// </summary>
    private static StepColorTreeProblemDto ToDto(StepColorTreeProblem problem) => new()
    {
        Code = problem.Code,
        Path = problem.Path,
        Refuses = problem.Refuses,
    };

    /// <summary>
    /// Only the first character of the enum name is lowered.
    /// </summary>
    private static string OpName(StepColorOp op)
    {
        var name = op.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// An operator name in any letter case.
    /// </summary>
    private static bool TryParseOp(string? text, out StepColorOp op)
    {
        // Letters only: this keeps out numeric text such as "2", which Enum.TryParse would
        // otherwise accept, and IsDefined then requires a named member.
        op = default;
        return !string.IsNullOrEmpty(text)
            && text!.All(char.IsLetter)
            && Enum.TryParse(text, ignoreCase: true, out op)
            && Enum.IsDefined(typeof(StepColorOp), op);
    }

    /// <summary>
    /// The identifier when it is from 1 to 1048575, null otherwise.
    /// </summary>
    private static int? InRange(int? id) => id is >= 1 and <= StepColorTree.MaxId ? id : null;

    /// <summary>
    /// The tree the body describes under the given key: its name, its next
    /// identifier when in range, and its nodes; on a malformed body, null
    /// and the refusal.
    /// </summary>
    private static StepColorTree? ToTree(StepColorTreeDto dto, string key, out object? malformed)
    {
        // The name is checked first. NextId is set only when it is in range and otherwise keeps
        // the tree's default, and then the nodes are parsed.
        malformed = null;
        if (!IsXmlText(dto.Name))
        {
            malformed = InvalidCharacterPayload("name");
            return null;
        }
        var tree = new StepColorTree { Key = key, Name = dto.Name };
        if (InRange(dto.NextId) is { } next_id) tree.NextId = next_id;
        tree.Nodes = ToNodes(dto.Nodes, "nodes", out malformed);
        return malformed != null ? null : tree;
    }

    /// <summary>
    /// A null list gives an empty list, not null. The first malformed node stops parsing, with a
    /// path such as "nodes[2].children[0]" that names where it failed.
    /// </summary>
    private static List<StepColorNode>? ToNodes(List<StepColorNodeDto>? dtos, string path, out object? malformed)
    {
        malformed = null;
        var nodes = new List<StepColorNode>();
        if (dtos == null)
        {
            return nodes;
        }

        for (var i = 0; i < dtos.Count; i++)
        {
            var node_path = $"{path}[{i}]";
            var dto = dtos[i];
            if (dto == null)
            {
                // A null entry in the list refuses the whole body.
                malformed = NodeMalformedPayload(node_path, "null");
                return null;
            }

            // the kind must be "leaf" or "group"
            var leaf = dto.Kind?.ToLowerInvariant() switch
            {
                KindLeaf => true,
                KindGroup => false,
                _ => (bool?)null,
            };
            // A missing kind, or one that is neither "leaf" nor "group" in any letter case, is
            // refused.
            if (leaf == null)
            {
                malformed = NodeMalformedPayload(node_path, "kind");
                return null;
            }

            StepColorNode node;
            if (leaf.Value)
            {
                // An empty children list on a leaf is accepted; only a leaf with children is
                // refused.
                if (dto.Children is { Count: > 0 })
                {
                    malformed = NodeMalformedPayload(node_path, "leafWithChildren");
                    return null;
                }
                // a finite hue only; an absent hue is left to the leaf
                if (dto.Hue is { } hue && !double.IsFinite(hue))
                {
                    // NaN and infinity are refused, while a null hue passes through.
                    malformed = NodeMalformedPayload(node_path, "hue");
                    return null;
                }
                // An empty value key or short name is stored as null.
                if (!IsXmlText(dto.ValueKey))
                {
                    malformed = InvalidCharacterPayload(node_path + ".valueKey");
                    return null;
                }
                if (!IsXmlText(dto.ShortName))
                {
                    malformed = InvalidCharacterPayload(node_path + ".shortName");
                    return null;
                }
                node = new StepColorLeaf
                {
                    ShortName = string.IsNullOrEmpty(dto.ShortName) ? null : dto.ShortName,
                    Hue_deg = dto.Hue,
                    ValueKey = string.IsNullOrEmpty(dto.ValueKey) ? null : dto.ValueKey
                };
            }
            else
            {
                // A group refuses the three fields that belong to leaves.
                if (dto.Hue != null)
                {
                    malformed = NodeMalformedPayload(node_path, "groupWithHue");
                    return null;
                }
                if (!string.IsNullOrEmpty(dto.ValueKey))
                {
                    malformed = NodeMalformedPayload(node_path, "groupWithValueKey");
                    return null;
                }
                if (!string.IsNullOrEmpty(dto.ShortName))
                {
                    malformed = NodeMalformedPayload(node_path, "groupWithShortName");
                    return null;
                }
                // Children are parsed with the same rules under the path ".children", and the
                // first malformed child refuses the whole body.
                var children = ToNodes(dto.Children, node_path + ".children", out malformed);
                if (malformed != null)
                {
                    return null;
                }
                node = new StepColorGroup { Children = children! };
            }
            // 0 and an absent id leave the node unnumbered
            if (dto.Id is { } body_id)
            {
                // A nonzero identifier outside InRange is refused, while 0 is accepted as
                // unnumbered.
                if (body_id != 0)
                {
                    if (InRange(body_id) == null)
                    {
                        malformed = IdOutOfRangePayload(node_path, body_id);
                        return null;
                    }
                    node.Id = body_id;
                }
            }
            // The name is checked after the node's structure and identifier, so a body with
            // several faults reports them in that order.
            if (!IsXmlText(dto.Name))
            {
                malformed = InvalidCharacterPayload(node_path + ".name");
                return null;
            }
            node.Name = dto.Name;
            // A node without a condition keeps its When null.
            if (dto.When is { } when)
            {
                node.When = ToCondition(when, node_path + ".when", out malformed);
                if (malformed != null)
                {
                    return null;
                }
            }
            nodes.Add(node);
        }

        return nodes;
    }

    /// <summary>
    /// An absent join means all; only "all" and "any", in any letter case, are accepted, and each
    /// term is parsed in order.
    /// </summary>
    private static StepColorCondition? ToCondition(StepColorConditionDto dto, string path, out object? malformed)
    {
        malformed = null;
        var condition = new StepColorCondition();
        var terms = dto.Terms ?? new List<StepColorTermDto>();
        switch (dto.Join?.ToLowerInvariant())
        {
            case null or "" or JoinAll:
                condition.Join = StepColorJoin.All;
                break;
            case JoinAny:
                condition.Join = StepColorJoin.Any;
                break;
            default:
                malformed = NodeMalformedPayload(path, "join");
                return null;
        }
        for (var i = 0; i < terms.Count; i++)
        {
            var term_path = $"{path}.terms[{i}]";
            var dto_term = terms[i];
            if (dto_term == null)
            {
                malformed = TermMalformedPayload(term_path, "null");
                return null;
            }
            // An empty key is refused with reason "key" before the XML character check runs.
            if (string.IsNullOrEmpty(dto_term.Key))
            {
                malformed = TermMalformedPayload(term_path, "key");
                return null;
            }
            if (!IsXmlText(dto_term.Key))
            {
                malformed = InvalidCharacterPayload(term_path + ".key");
                return null;
            }
            if (!TryParseOp(dto_term.Op, out var op))
            {
                malformed = TermMalformedPayload(term_path, "op");
                return null;
            }
            // The threshold stays NaN for operators that need none, so a threshold sent with such
            // an operator is dropped; operators that need one require a finite value.
            var threshold = double.NaN;
            if (StepColorTerm.NeedsThreshold(op))
            {
                if (dto_term.Threshold is not { } finite || !double.IsFinite(finite))
                {
                    malformed = TermMalformedPayload(term_path, "threshold");
                    return null;
                }
                threshold = finite;
            }
            condition.Terms.Add(new StepColorTerm(dto_term.Key, op, threshold));
        }
        return condition;
    }

    /// <summary>
    /// The first problem that refuses the write, mapped to the endpoint's codes and
    /// messages; null when no problem refuses.
    /// </summary>
    private static object? ProblemRefusal(StepColorTree tree)
    {
        // Problems are taken in FindProblems' order; the first one that refuses decides the
        // payload, and problems that do not refuse are passed over.
        foreach (var problem in tree.FindProblems())
        {
            if (!problem.Refuses)
            {
                continue;
            }
            switch (problem.Code)
            {
                case "IdRepeated":
                    return new
                    {
                        ok = false,
                        error = "StepColorTreeIdRepeated",
                        message = "The node at " + problem.Path + " has an id another node has.",
                        args = new { path = problem.Path },
                    };
                case "IdOutOfRange":
                    return new
                    {
                        ok = false,
                        error = "StepColorTreeIdOutOfRange",
                        message = $"The id at {problem.Path} is outside 1 to {StepColorTree.MaxId}.",
                        args = new { path = problem.Path },
                    };
                case "KeyMissing":
                    // A missing key maps to KeyRefusal(""), which yields the empty-key payload.
                    return KeyRefusal("");
                case "TermKeyMissing":
                    return TermMalformedPayload(problem.Path, "key");
                case "ThresholdMissing":
                    return TermMalformedPayload(problem.Path, "threshold");
                default:
                    // Any other code becomes a malformed node payload with the code as its reason.
                    return NodeMalformedPayload(problem.Path, problem.Code);
            }
        }
        return null;
    }

    /// <summary>
    /// The refusal of a key: empty, holding '/', a dot segment, holding a
    /// character XML cannot store, or a built-in step property's key.
    /// </summary>
    private static object? KeyRefusal(string key)
    {
        // The first failing rule decides, in this order: empty, slash, dot segment, characters XML
        // cannot store, built-in key. For example, "a/b" gets the slash refusal.
        if (string.IsNullOrEmpty(key))
        {
            return new
            {
                ok = false,
                error = "StepColorTreeKeyEmpty",
                message = "A color tree needs a key.",
            };
        }
        if (key.Contains('/'))
        {
            return new
            {
                ok = false,
                error = "StepColorTreeKeySlash",
                message = "A color tree's key holds no '/': [" + key + "] could not be addressed in the URL.",
                args = new { key },
            };
        }
        if (key is "." or "..")
        {
            return new
            {
                ok = false,
                error = "StepColorTreeKeyDotSegment",
                message = "A color tree's key is not '.' or '..': [" + key + "] could not be addressed in the URL.",
                args = new { key },
            };
        }
        if (!IsXmlText(key))
        {
            return InvalidCharacterPayload("key");
        }
        if (StepPresentCatalog.IsBuiltInKey(key))
        {
            return new
            {
                ok = false,
                error = "StepColorTreeKeyTaken",
                message = "[" + key + "] is a built-in step property's key, or under MC., which the machine coordinates reserve.",
                args = new { key },
            };
        }
        return null;
    }

    /// <summary>
    /// Whether the text's characters may be stored in XML.
    /// </summary>
    private static bool IsXmlText(string? text)
    {
        // Null and empty text count as storable. XmlConvert.VerifyXmlChars throws XmlException on
        // any character XML cannot hold, and that exception is turned into false.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }
        try
        {
            System.Xml.XmlConvert.VerifyXmlChars(text);
            return true;
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// The path names the field, such as "name", "key" or "nodes[0].valueKey".
    /// </summary>
    private static object InvalidCharacterPayload(string path) => new
    {
        ok = false,
        error = "StepColorTreeInvalidCharacter",
        message = "The text at " + path + " holds a character a project file cannot store (such as a form feed or a vertical tab).",
        args = new { path },
    };

    /// <summary>
    /// A null or empty path, which can come from a tree-level problem, is worded as "the tree".
    /// </summary>
    private static object NodeMalformedPayload(string? path, string reason) => new
    {
        ok = false,
        error = "StepColorTreeNodeMalformed",
        message = "The node at " + (string.IsNullOrEmpty(path) ? "the tree" : path) + " is not a leaf or a group as the editor writes one (" + reason + ").",
        args = new { path, reason },
    };

    /// <summary>
    /// Used for a null term, a missing key, an operator that does not parse, or a missing or
    /// non-finite threshold.
    /// </summary>
    private static object TermMalformedPayload(string? path, string reason) => new
    {
        ok = false,
        error = "StepColorTreeTermMalformed",
        message = "The term at " + path + " is not complete (" + reason + "): a key, one of the eight comparisons, and a threshold for every comparison but hasValue and noValue.",
        args = new { path, reason },
    };

    /// <summary>
    /// Carries the identifier that was sent alongside the path.
    /// </summary>
    private static object IdOutOfRangePayload(string path, int id) => new
    {
        ok = false,
        error = "StepColorTreeIdOutOfRange",
        message = "The id at " + path + " is outside 1 to " + StepColorTree.MaxId + ".",
        args = new { path, id },
    };

    /// <summary>
    /// The refusal of a key the project already holds as a tree or a step variable.
    /// </summary>
    private static object KeyRepeatedPayload(string key, bool variable) => new
    {
        ok = false,
        error = "StepColorTreeKeyRepeated",
        message = variable
            ? "The project already has a step variable [" + key + "]."
            : "The project already has a color tree [" + key + "].",
        args = new { key },
    };

    /// <summary>
    /// The not-found payload is shared by the reads, the writes, the removals and the previews.
    /// </summary>
    private static object NotFoundPayload(string key) => new
    {
        ok = false,
        error = "StepColorTreeNotFound",
        message = "The project has no color tree [" + key + "].",
        args = new { key },
    };

}
