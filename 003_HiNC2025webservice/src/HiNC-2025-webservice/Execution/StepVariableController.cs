/*
 * Lets a client list, add, replace, rename and delete the loaded project's step variables, check a
 * variable's formula, and preview it. A step variable is a formula compiled by
 * StepVariableCompiler and evaluated against a machining step. Put and delete edit a copy of the
 * project's list under StepDefinitionEditLock, assign the copy back, then call
 * RefreshStepVariables; the messages it collects go back with the new generation. Describe numbers
 * variables that share a key and compiles the eligible ones in one batch, for both the listing and
 * the put's answer. The validation helpers return an error payload or null, so callers can chain
 * them with ??.
 */
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using Hi.Common.Messages;
using Hi.Geom.UnitUtils;
using Hi.MachiningProcs;
using SyleMex_webservice.Common;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.MillingForces.Training;
using Hi.Parallels;
using Hi.Scripting;
using SyleMex_webservice.Environments;
using SyleMex_webservice.Missions;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Execution;

/// <summary>
/// The project's own step properties: a step property is a variable kept per step of its strip.
/// Every edit recompiles the whole list.
/// </summary>
[ApiController]
[Route("api/execution/step-variables")]
[HeldToProjectGeneration]
public class StepVariableController : ControllerBase {
    /// <summary>
    /// Holds the loaded project, compile options, scripting policy, edit lock and generation
    /// counter that these endpoints read.
    /// </summary>
    private readonly LocalProjectService _projectService;
    private readonly PresentCatalogService _presentCatalogService;
    private readonly UserService _userService;
    private readonly ILogger<StepVariableController> _logger;

    public StepVariableController(
            LocalProjectService projectService, PresentCatalogService presentCatalogService,
            UserService userService, ILogger<StepVariableController> logger) {
        _projectService = projectService;
        _presentCatalogService = presentCatalogService;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// GET api/execution/step-variables returns the project's step variables, the other step properties
    /// with their names in the language the request asks for (Accept-Language), and the units a variable may take.
    /// </summary>
    [HttpGet]
    public IActionResult GetStepVariables() {
        try {
            // The generation is reported with the listing so that later calls can be compared
            // against the project state this listing came from.
            long generation = _projectService.StepPropertiesGeneration;
            MachiningProject? project = _projectService.MachiningProject;
            if (project == null) {
                // Unlike put and delete, which answer 400, the listing answers 200 with the
                // no-project payload.
                return Ok(ApiError.NoProjectLoaded());
            }

            // A null list is read as empty, and null entries are dropped here and in every other
            // handler that reads the list.
            List<StepVariable> variables = (project.StepVariableList ?? []).Where(v => v != null).ToList();
            // Keys the project's own variables define, compared ordinally, so the same key is not
            // listed again under stepProperties.
            var projectKeys = variables
                .Where(v => !string.IsNullOrEmpty(v.Key))
                .Select(v => v.Key).ToHashSet(StringComparer.Ordinal);

            string lang = _presentCatalogService.ResolveLanguage(this.Request);
            // A null dictionary gives an empty array. ToArray snapshots the entries before the
            // query below filters them.
            var properties = _projectService.StepPropertyAccessDictionary?.ToArray() ?? [];

            // stepProperties keeps only entries with a PresentAttribute that are not built-in, not
            // a project variable's key and not a color tree's key, ordered ordinally by key.
            // storyField is "training" for keys in MillingTraining.StepQuantityNames and "session"
            // for every other key. allowedUnits lists every PhysicsUnit value.
            return this.Ok(new {
                ok = true,
                generation,
                storyFields = Describe(variables),
                stepProperties = properties
                .Where(entry => entry.Value?.PresentAttribute != null
                    && !StepPresentCatalog.IsBuiltInKey(entry.Key)
                    && !projectKeys.Contains(entry.Key)
                    && !_projectService.IsStepColorTreeKey(entry.Key))
                .OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => new {
                    key = entry.Key,
                    name = _presentCatalogService.ResolveName(
                        entry.Key, entry.Value.PresentAttribute!.Name ?? entry.Key, lang),
                    unit = entry.Value.PresentAttribute!.Unit.ToString(),
                    unitLabel = SelectedStepInfoService.UnitLabel(entry.Value.PresentAttribute!.Unit),
                    format = entry.Value.PresentAttribute!.DataFormatString,
                    storyField = Hi.MillingForces.Training.MillingTraining.StepQuantityNames.Contains(entry.Key)
                        ? "training" : "session" })
                .ToArray(),
                allowedUnits = System.Enum.GetValues<PhysicsUnit>()
                    .Select(unit => new { unit = unit.ToString(), unitLabel = SelectedStepInfoService.UnitLabel(unit) })
                    .ToArray()
            });
        }
        catch (Exception ex) {
            // Any failure is logged and answered as 500, with the exception's message as the
            // payload.
            _logger.LogError(ex, "Error listing step variables");
            return this.StatusCode(500, new { ok = false, message = ex.Message });
        }
    }

    /// <summary>
    /// PUT api/execution/step-variables/{key} adds or replaces the project's step variable named key,
    /// renaming it when the body gives another key, and recompiles every variable together.
    /// occurrence picks one of several variables that share key, as GET numbers them.
    /// </summary>
    [HttpPut("{key}")]
    public IActionResult PutStepVariable(
            string key, [FromBody] StepVariableRequest request, [FromQuery] int? occurrence = null) {
        try {
            // A null body is refused before the project or the key is looked at.
            if (request == null) {
                return this.BadRequest(new { ok = false, message = "The body is required." });
            }
            // A first check, so nothing is compiled for a missing project; the lock rechecks it,
            // since the project can be unloaded in between.
            if (_projectService.MachiningProject == null) {
                return this.BadRequest(ApiError.NoProjectLoaded());
            }
            // When the body gives no Key, the route key is kept; a Key that differs from the route
            // key makes this a rename.
            string newKey = request.Key ?? key;
            object? keyRefusal = KeyRefusal(newKey);
            if (keyRefusal != null) {
                return this.BadRequest(keyRefusal);
            }
            // The first refusal wins, in the order name, format, body. A null field passes.
            object? textRefusal = TextRefusal("name", request.Name) ?? TextRefusal("format", request.Format)
                ?? TextRefusal("body", request.Body);
            if (textRefusal != null) {
                return this.BadRequest(textRefusal);
            }
            // An empty or missing format becomes "G4", here and in the preview.
            string format = string.IsNullOrEmpty(request.Format) ? "G4" : request.Format;
            object? formatRefusal = FormatRefusal(format);
            if (formatRefusal != null) {
                return this.BadRequest(formatRefusal);
            }
            // Enum.IsDefined with a string matches only an exact, case-sensitive member name. Any
            // other name leaves unit null, and the check inside the lock decides whether that is
            // refused.
            PhysicsUnit? unit = null;
            if (request.Unit != null && Enum.IsDefined(typeof(PhysicsUnit), request.Unit)) {
                unit = Enum.Parse<PhysicsUnit>(request.Unit);
            }
            // The body is compiled before the lock is taken, only to refuse it early; the stored
            // Body is compiled again by the refresh. A null Func means refusal, and FormulaRefusal
            // tells a policy refusal from compile errors.
            var result = StepVariableCompiler.Compile([request.Body],
                _projectService.ScriptOptions, _projectService.ScriptingPolicy.StepFormula)[0];
            if (result.Func == null) {
                return this.BadRequest(FormulaRefusal(result.Errors));
            }

            // Where the variable lands in the list. The answer uses it, with the key, to pick this
            // variable out of Describe's listing.
            int position;
            var messageCollector = new MessageCollector();
            // The lock spans everything from reading the list to the refresh. Two edits therefore
            // cannot both start from the same list and lose one another's change.
            lock (_projectService.StepDefinitionEditLock) {
                MachiningProject? project = _projectService.MachiningProject;
                if (project == null) {
                    return this.BadRequest(ApiError.NoProjectLoaded());
                }
                // A copy: every change below is made to it and only becomes the project's list
                // when it is assigned back.
                List<StepVariable> variables = (project.StepVariableList ?? []).Where(v => v != null).ToList();
                // Color tree keys share the namespace of variable keys, so a new or renamed
                // variable cannot take one.
                HashSet<string> colorTreeKeys = (project.StepColorTreeList ?? [])
                    .Where(t => t != null && !string.IsNullOrEmpty(t.Key))
                    .Select(t => t.Key!).ToHashSet(StringComparer.Ordinal);

                // Only a header value of exactly "*" after trimming triggers this check, and only
                // against the route key.
                if (Request.Headers.IfNoneMatch.Any(v => v?.Trim() == "*")
                        && variables.Exists(v => v.Key == key)) {       //  Saving a key that became taken since the page read the project would clobber the variable that took it.
                    return this.StatusCode(StatusCodes.Status412PreconditionFailed, new { ok = false,
                        errorId = "StepVariableKeyRepeated", message = "The project already has a step variable [" + key + "].",
                        errorArgs = new { key } });
                }
                // Without occurrence, a key held by several variables is ambiguous, so the request
                // is answered 409 rather than touching an arbitrary one.
                if (occurrence == null && variables.Count(v => v.Key == key) > 1) {
                    return this.Conflict(new { ok = false,
                        errorId = "StepVariableKeyRepeated",
                        message = "The project has more than one step variable [" + key + "]: name the one to change by its occurrence, as GET numbers them.",
                        errorArgs = new { key } });
                }
                // occurrence defaults to 0, the first variable holding the key. A negative index
                // means no such variable exists.
                int index = ProjectKeyReferences.IndexOfOccurrence(variables, v => v.Key, key, occurrence ?? 0);
                bool renamed = newKey != key;
                // A rename, or a named occurrence, must target an existing variable. A plain put
                // of an unknown key instead falls through as an add at the end of the list.
                if (renamed || occurrence != null) {
                    if (index < 0) {
                        return this.NotFound(NotFoundPayload(key));
                    }
                }
                // An in-place update keeps any duplicates it finds. A rename is refused only when
                // it would move onto a key that is already taken.
                if (renamed && variables.Exists(v => v.Key == newKey)) {
                    return this.Conflict(new { ok = false,
                        errorId = "StepVariableKeyRepeated", message = "The project already has a step variable [" + newKey + "].",
                        errorArgs = new { key = newKey } });
                }
                // An update in place is not refused here even if its key already matches a color
                // tree; only adds and renames are checked.
                if ((renamed || index < 0) && colorTreeKeys.Contains(newKey)) {
                    return this.Conflict(new { ok = false,
                        errorId = "StepVariableKeyRepeated", message = "The project already has a color tree [" + newKey + "].",
                        errorArgs = new { key = newKey } });
                }
                StepVariable? existing = index < 0 ? null : variables[index];
                // An unrecognised unit name is refused unless it equals the name the existing
                // variable already holds. In that case unit stays null, so the copied variable
                // keeps that name and can be saved again unchanged.
                if (request.Unit != null && unit == null && request.Unit != existing?.UnknownUnitName) {
                    return this.BadRequest(new { ok = false, errorId = "StepVariableUnknownUnit",
                        message = "[" + request.Unit + "] is not a unit.", errorArgs = new { unit = request.Unit } });
                }
                // A new object is built from the existing one's XML source. Fields the request
                // does not set carry over, and the object the project still holds is left
                // untouched until the list is swapped.
                var variable = existing == null
                    ? new StepVariable()
                    : new StepVariable(existing.MakeXmlSource(null, null, false));      //  A definition held over in a saved project.
                variable.Key = newKey;
                variable.Name = request.Name;
                variable.Format = format;
                variable.Body = request.Body;
                // With no recognised unit, the copied unit stays, or the default one for a new
                // variable.
                if (unit != null) {
                    variable.Unit = unit.Value;
                }
                // A new variable is appended, so its position is the old count; a replaced
                // variable keeps its index.
                position = index < 0 ? variables.Count : index;
                if (index < 0) {
                    variables.Add(variable);
                }
                else {
                    variables[index] = variable;
                }
                // References to the old key move only when nothing else still owns it. The old key
                // must not be built-in, must not be held by another variable and must not be a
                // color tree's key. For example, renaming occurrence 1 of [a, a] to b leaves one
                // a, so references stay on a.
                bool movesKey = renamed && !StepPresentCatalog.IsBuiltInKey(key)
                    && !variables.Exists(v => v.Key == key) && !colorTreeKeys.Contains(key);
                // Assigned before Rename and the refresh, so both see the edited list.
                project.StepVariableList = variables;
                if (movesKey) {
                    ProjectKeyReferences.Rename(_projectService, project, key, newKey);
                }
                //  Inside the lock: a coalesced refresh then carries this edit's values, not the next edit's.
                _projectService.RefreshStepVariables(messageCollector);
                // Runs after the refresh, still inside the lock, and only in the same moving-key
                // case as Rename.
                if (movesKey) {
                    ProjectKeyReferences.AddDisplayedKey(_userService, _logger, key, newKey);
                }
            }

            _logger.LogInformation("Step variable [{Key}] {Change}.", newKey,
                newKey != key ? "renamed from [" + key + "]" : "set");
            // The project is read again after the lock is released and Describe compiles the whole
            // list. The answer item is the one at the recorded position with the new key; if a
            // later edit has already moved it, value is null.
            return this.Ok(new { ok = true, value = Describe((_projectService.MachiningProject?.StepVariableList ?? [])
                    .Where(v => v != null).ToList()).FirstOrDefault(v => v.Position == position && v.Key == newKey),
                oldKey = newKey != key ? key : null,
                messages = SessionSinkDtoMapper.ToShellDtos(messageCollector),
                generation = _projectService.StepPropertiesGeneration });
        }
        catch (Exception ex) {
            // Failures, including from the refresh, are logged with the route key and answered as
            // 500.
            _logger.LogError(ex, "Error setting step variable {Key}", key);
            return this.StatusCode(500, new { ok = false, message = ex.Message });
        }
    }

    /// <summary>
    /// DELETE api/execution/step-variables/{key} removes the project's step variable named key. occurrence there is as on the put.
    /// </summary>
    [HttpDelete("{key}")]
    public IActionResult DeleteStepVariable(string key, [FromQuery] int? occurrence = null) {
        try {
            var messageCollector = new MessageCollector();
            lock (_projectService.StepDefinitionEditLock) {
                MachiningProject? project = _projectService.MachiningProject;
                if (project == null) {
                    return this.BadRequest(ApiError.NoProjectLoaded());
                }
                // As in the put, edits go to a filtered copy that is assigned back below.
                List<StepVariable> variables = (project.StepVariableList ?? []).Where(v => v != null).ToList();
                // With occurrence, only that one variable is removed. Without it, every variable
                // holding the key is removed, whereas the put refuses a key that several variables
                // hold.
                if (occurrence != null) {
                    int index = ProjectKeyReferences.IndexOfOccurrence(variables, v => v.Key, key, occurrence.Value);  //  On the put's rule.
                    if (index < 0) {
                        return this.NotFound(NotFoundPayload(key));
                    }
                    // Removing by index leaves any other variables that share the key in place.
                    variables.RemoveAt(index);
                }
                else if (variables.RemoveAll(v => v.Key == key) == 0) {
                    return this.NotFound(NotFoundPayload(key));
                }
                project.StepVariableList = variables;
                // Only when no variable holds the key any longer are color trees referencing it
                // reported into the returned messages. Removing one of several duplicates reports
                // nothing.
                if (!variables.Exists(v => v.Key == key)) {
                    _projectService.ReportStepColorTreesReferencing(key, messageCollector);
                }
                //  Inside the lock: a coalesced refresh then carries this edit's values, not the next edit's.
                _projectService.RefreshStepVariables(messageCollector);
            }

            // Logged only once the removal and refresh have both succeeded.
            _logger.LogInformation("Step variable [{Key}] removed.", key);
            return this.Ok(new { ok = true,
                messages = SessionSinkDtoMapper.ToShellDtos(messageCollector),
                generation = _projectService.StepPropertiesGeneration });
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error removing step variable {Key}", key);
            return this.StatusCode(500, new { ok = false, message = ex.Message });
        }
    }

    /// <summary>
    /// POST api/execution/step-variables/compile-check compiles a body and reports what the compiler says, without storing or evaluating it.
    /// Refusals of the scripting policy come back as errors of the 200 answer too.
    /// </summary>
    [HttpPost("compile-check")]
    [ProjectGenerationComparedOnArrival]
    public IActionResult CompileCheck([FromBody] StepVariableBodyRequest request) {
        try {
            // A null request passes a null body straight to Check. The answer is always 200 unless
            // Check throws; compiles is true exactly when no errors come back.
            var errors = StepVariableCompiler.Check(request?.Body,
                _projectService.ScriptOptions, _projectService.ScriptingPolicy.StepFormula);
            return this.Ok(new { ok = true, compiles = errors.Count == 0, errors = ToDtos(errors) });
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error checking a step variable's formula");
            return this.StatusCode(500, new { ok = false, message = ex.Message });
        }
    }

    /// <summary>
    /// POST api/execution/step-variables/preview evaluates a body against a step of the cl-strip: the selected step, or the one stepIndex names,
    /// and times it on the steps around it.
    /// </summary>
    [HttpPost("preview")]
    [ProjectGenerationComparedOnArrival]
    public IActionResult Preview([FromBody] StepVariablePreviewRequest request) {
        try {
            if (request == null) {
                return this.BadRequest(new { ok = false, message = "The body is required." });
            }
            if (_projectService.MachiningProject == null) {
                return this.BadRequest(ApiError.NoProjectLoaded());
            }
            // TextRefusal checks the raw format and FormatRefusal checks the defaulted one, so a
            // missing format is tested as "G4".
            string format = string.IsNullOrEmpty(request.Format) ? "G4" : request.Format;
            object? formatRefusal = TextRefusal("format", request.Format) ?? FormatRefusal(format);
            if (formatRefusal != null) {
                return this.BadRequest(formatRefusal);
            }
            // Unlike the put, an unknown unit is not refused here; it falls back to the enum's
            // default value, which only affects how the value is formatted.
            PhysicsUnit unit = request.Unit != null && Enum.IsDefined(typeof(PhysicsUnit), request.Unit)
                ? Enum.Parse<PhysicsUnit>(request.Unit) : default;
            ScriptAccess access = _projectService.ScriptingPolicy.StepFormula;
            // When the step-formula access differs from its default value, a policy refusal is
            // answered before any step is looked up. Ordinary compile errors wait for the compile
            // below, so a missing step is reported first.
            if (access != default) {
                var holdabilityErrors = StepVariableCompiler.Check(request.Body, _projectService.ScriptOptions, access);
                if (holdabilityErrors.Any(e => e.Id is "StepVariableOff" or "StepVariableNotAllowed")) {
                    return this.BadRequest(FormulaRefusal(holdabilityErrors));
                }
            }
            ClStrip? clStrip = _projectService.ClStrip;
            ClStripPos? pos = null;
            int stepCount = 0;
            if (clStrip != null) {
                // The read lock keeps the count and the lookup consistent, so the poses cannot be
                // cleared between them.
                using (clStrip.StripPosesClearLock.ReadLock()) {
                    stepCount = clStrip.StripPoses.Count;
                    // An out-of-range stepIndex gives a null pos; with no stepIndex, the selected
                    // position is used.
                    pos = request.StepIndex is int index
                        ? (index >= 0 && index < stepCount ? clStrip.GetStripPos(index, true) : null)
                        : clStrip.GetSelectedPos();
                }
            }
            if (pos?.MachiningStep == null || stepCount == 0) {
                // A null pos for an index that StepNotBuiltYet counts as the next one gets its own
                // error, which tells whether a run is in progress.
                if (pos == null && request.StepIndex is int pending
                        && StepNotBuiltYet.IsNextIndex(_projectService, pending, stepCount)) {
                    bool isRunning = StepNotBuiltYet.IsRunning(_projectService);
                    return this.BadRequest(new {
                        ok = false, errorId = "StepVariableStepNotBuiltYet",
                        message = StepNotBuiltYet.Message(pending, isRunning),
                        errorArgs = new { index = pending, stepCount, isRunning } });
                }
                // With no steps at all, the message asks the user to play the mission first. A
                // null pos gives the nothing-selected or out-of-range message, depending on
                // whether stepIndex was sent. A position without a machining step gets the
                // review-mode text when NcResultReview is set.
                return this.BadRequest(new { ok = false, errorId = "StepVariableNoStep",
                    message = stepCount != 0
                        ? (pos == null
                            ? (request.StepIndex == null
                                ? "No step is selected: select one, or give stepIndex."
                                : "The strip has no step " + request.StepIndex + " (it has " + stepCount + ").")
                            : (_projectService.NcResultReview != null
                                ? StepNotBuiltYet.PositionWithoutStepInReviewMessage(pos.Index)
                                : StepNotBuiltYet.PositionWithoutStepMessage(pos.Index)))
                        : "There is no step to read: play the mission first.",
                    errorArgs = new { index = request.StepIndex, stepCount } });
            }
            var result = StepVariableCompiler.Compile([request.Body],
                _projectService.ScriptOptions, _projectService.ScriptingPolicy.StepFormula)[0];
            if (result.Func == null) {
                return this.BadRequest(FormulaRefusal(result.Errors));
            }
            // The previewed step has a machining step by now, since the refusal above handles
            // every case without one.
            var func = result.Func;
            double? value = null;
            string? error = null;
            try {
                // A throwing formula still gets a 200 answer: value stays null and error carries
                // the exception's type name and message.
                value = func(pos.MachiningStep);
            }
            catch (Exception ex) {
                error = ex.GetType().Name + ": " + ex.Message;
            }
            //  Times the formula on up to previewTimedSteps steps, from the previewed step on and then back from it,
            //  to estimate what the whole strip costs.
            var ticks = new List<long>(Math.Min(previewTimedSteps, stepCount));
            // Fetched outside the read lock. A position without a machining step is skipped and
            // does not count toward the timed steps.
            void time(int i) {
                MachiningStep? step = clStrip!.GetStripPos(i, false)?.MachiningStep;
                if (step != null) {
                    long started = Stopwatch.GetTimestamp();
                    try {
                        func(step);
                    }
                    catch {
                        //   Nothing — the cost of a failure is what it costs too.
                    }
                    ticks.Add(Stopwatch.GetTimestamp() - started);
                }
            }
            // Forward from the previewed step, including it, then backward. For example, with 150
            // steps and a preview at index 120, indices 120 to 149 give 30 timings and 119 down to
            // 50 give the other 70.
            for (int i = pos.Index; i < stepCount && ticks.Count < previewTimedSteps; i++) {
                time(i);
            }
            for (int i = pos.Index - 1; i >= 0 && ticks.Count < previewTimedSteps; i--) {
                time(i);
            }
            // The median of the sorted ticks: the middle value, or the mean of the two middle
            // ones. Dividing by Stopwatch.Frequency turns ticks into seconds, and 1e6 turns those
            // into microseconds. Ticks [4, 6, 8, 10] give 7; at a frequency of 10,000,000 that is
            // 0.7 µs.
            ticks.Sort();
            double medianMicroseconds = ticks.Count == 0 ? 0 :
                (ticks.Count % 2 == 1 ? ticks[ticks.Count / 2]
                    : (ticks[ticks.Count / 2 - 1] + ticks[ticks.Count / 2]) / 2.0)
                * 1e6 / Stopwatch.Frequency;
            // formatted is "-" without a value, percent units go through PercentText, and any
            // other unit uses the invariant culture with the format. stripSeconds scales the
            // median by the full step count, so 0.7 µs over 150 steps gives 0.000105 s.
            return this.Ok(new {
                ok = true,
                stepIndex = pos.Index,
                value,
                formatted = value == null ? "-" : UnitConvertUtil.IsPercent(unit)
                    ? PercentText.Of((double)value, unit)
                    : string.Format(CultureInfo.InvariantCulture, "{0:" + format + "}", (double)value),
                error,
                medianMicroseconds,
                stepCount, timedSteps = ticks.Count,
                stripSeconds = medianMicroseconds * stepCount / 1e6
            });
        }
        catch (Exception ex) {
            // Only failures outside the formula's own evaluation reach here; those are logged and
            // answered as 500.
            _logger.LogError(ex, "Error previewing a step variable's formula");
            return this.StatusCode(500, new { ok = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Items follow the list order, and variables with an empty key are skipped. Built-in keys are
    /// marked keyTaken and later repeats of a key keyRepeated; only the remaining variables are
    /// compiled, all in one call. For keys [a, "", a, b], the items are a (occurrence 0), a
    /// (occurrence 1, keyRepeated) and b, and candidates point to items 0 and 2.
    /// </summary>
    private List<StepVariableItem> Describe(IReadOnlyList<StepVariable> list) {
        var items = new List<StepVariableItem>();
        //  Occurrence numbers count the variables sharing a key; a variable whose key is taken or repeated is not compiled.
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var candidates = new List<(int Position, string Body)>();
        for (int i = 0; i < list.Count; i++) {
            StepVariable variable = list[i];
            if (string.IsNullOrEmpty(variable.Key)) {
                continue;
            }
            int occurrence = occurrences.GetValueOrDefault(variable.Key);
            occurrences[variable.Key] = occurrence + 1;
            string? state = StepPresentCatalog.IsBuiltInKey(variable.Key) ? stateKeyTaken
                : occurrence > 0 ? stateKeyRepeated : null;
            if (state == null) {
                // The candidate records the item's index in items, not the list index i, because
                // empty-key variables are left out of items.
                candidates.Add((items.Count, variable.Body!));
            }
            items.Add(new StepVariableItem {
                Key = variable.Key, Occurrence = occurrence, Position = i, Name = variable.Name,
                Unit = variable.UnknownUnitName ?? variable.Unit.ToString(),
                UnitKnown = variable.UnknownUnitName == null,
                UnitLabel = SelectedStepInfoService.UnitLabel(variable.Unit),
                Format = variable.Format, Body = variable.Body ?? "", State = state,
                Errors = new List<ScriptDiagnosticDto>()
            });
        }
        // Results are read back by index, one per candidate body, in the same order.
        var results = StepVariableCompiler.Compile(candidates.Select(candidate => candidate.Body).ToList(),
            _projectService.ScriptOptions, _projectService.ScriptingPolicy.StepFormula);
        for (int i = 0; i < candidates.Count; i++) {
            var item = items[candidates[i].Position];
            // Only candidates move on to compiled or failed. Items marked keyTaken or keyRepeated
            // keep that state and their empty error list.
            item.State = results[i].Func != null ? stateCompiled : stateFailed;
            item.Errors = ToDtos(results[i].Errors);
        }
        return items;
    }

    private static object? FormulaRefusal(IReadOnlyList<StepVariableCompiler.Error> errors) {
        // A policy refusal among the errors takes precedence and its message is used. Either way,
        // every error is returned.
        var first = errors.FirstOrDefault(e => e.Id is
            "StepVariableOff" or "StepVariableNotAllowed");
        if (first != null) {
            return new { ok = false, errorId = "StepVariableNotAllowed", message = first.Message, errors = ToDtos(errors) };
        }
        return new { ok = false, errorId = "StepVariableCompileFailed",
            message = "The formula does not compile.", errors = ToDtos(errors) };
    }

    private static object? KeyRefusal(string key) {
        // Checks run in this order: empty key, slash, dot segment, built-in key, and finally
        // characters the XML file cannot store.
        if (string.IsNullOrEmpty(key)) {
            return new { ok = false, errorId = "StepVariableKeyEmpty", message = "A step variable needs a key." };
        }
        if (key.Contains('/')) {        //  The key rides in the URL of a put or a delete, and no route's slash is for segment content.
            return new { ok = false, errorId = "StepVariableKeySlash",
                message = "A step variable's key holds no '/': [" + key + "] could not be addressed in the URL.",
                errorArgs = new { key } };
        }
        if (key is "." or "..") {       //  A bare dot segment: the server's path normalization rewrites an unescaped one, so an encoded one is how it reaches a route's parameter.
            return new { ok = false, errorId = "StepVariableKeyDotSegment",
                message = "A step variable's key is not '.' or '..': [" + key + "] could not be addressed in the URL.",
                errorArgs = new { key } };
        }
        // Built-in keys, and keys under MC., are refused so that a variable cannot shadow them.
        if (StepPresentCatalog.IsBuiltInKey(key)) {
            return new { ok = false, errorId = "StepVariableKeyTaken",
                message = "[" + key + "] is a built-in step property's key, or under MC., which the machine coordinates reserve.",
                errorArgs = new { key } };
        }
        return TextRefusal("key", key);
    }

    /// <summary>
    /// Refuses text holding a character the project's XML file cannot store.
    /// </summary>
    private static object? TextRefusal(string field, string? text) {
        if (text == null) {
            return null;
        }
        try {
            // Throws XmlException on the first character outside the XML character range.
            XmlConvert.VerifyXmlChars(text);
            return null;
        }
        catch (XmlException) {
            return new { ok = false, errorId = "StepVariableInvalidCharacter",
                message = "The " + field + " holds a character a project file cannot store " +
                    "(such as a form feed or a vertical tab).",
                errorArgs = new { field } };
        }
    }

    /// <summary>
    /// Refuses a format the invariant culture cannot apply to a number, since values are later shown through it.
    /// </summary>
    private static object? FormatRefusal(string format) {
        try {
            // The format is tried once on the number 1.5, and only a FormatException counts as a
            // refusal.
            string.Format(CultureInfo.InvariantCulture, "{0:" + format + "}", 1.5);
            return null;
        }
        catch (FormatException) {
            return new { ok = false, errorId = "StepVariableBadFormat",
                message = "[" + format + "] is not a numeric format a value can be shown in.",
                errorArgs = new { format } };
        }
    }

    private static object NotFoundPayload(string key) {
        // The key is echoed as given in the route, in both the message and errorArgs.
        return new { ok = false, errorId = "StepVariableNotFound", message = "The project has no step variable [" + key + "].",
            errorArgs = new { key } };
    }

    private static List<ScriptDiagnosticDto> ToDtos(IReadOnlyList<StepVariableCompiler.Error> errors) {
        // Every compiler error becomes a diagnostic with severity "Error", keeping its id, line
        // and column.
        return errors.Select(error => new ScriptDiagnosticDto {
            Id = error.Id, Severity = "Error", Message = error.Message, Line = error.Line, Column = error.Column
        }).ToList();
    }

    /// <summary>
    /// How many steps the preview times: one step's cost says little about the strip.
    /// </summary>
    private const int previewTimedSteps = 100;

    /// <summary>
    /// The first two states are set after compiling. keyTaken and keyRepeated are set in Describe
    /// for variables that are never compiled.
    /// </summary>
    private const string stateCompiled = "compiled";
    private const string stateFailed = "failed";
    private const string stateKeyTaken = "keyTaken";
    private const string stateKeyRepeated = "keyRepeated";

    /// <summary>
    /// One step variable as <see cref="Describe"/> lists it.
    /// </summary>
    public class StepVariableItem {
        public string? Key { get; set; }
        public int Occurrence { get; set; }   //  Its place among the variables sharing its key.
        /// <summary>
        /// Not serialized; only the put uses it, to pick its own variable out of the listing.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int Position { get; set; }     //  Its place in the project's list.
        public string? Name { get; set; }
        public string? Unit { get; set; }
        public bool UnitKnown { get; set; }   //  False when the unit is one this build does not know: UnknownUnitName.
        public string? UnitLabel { get; set; }
        public string? Format { get; set; }
        public string? Body { get; set; }
        /// <summary>
        /// One of the four state constants, or null on an item that has not been through Describe's
        /// compile step.
        /// </summary>
        public string? State { get; set; }
        /// <summary>
        /// Describe always sets this, starting with an empty list for every item.
        /// </summary>
        public List<ScriptDiagnosticDto> Errors { get; set; } = default!;
    }
}
