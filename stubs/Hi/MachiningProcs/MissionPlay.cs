// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Text.Json.Nodes;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Geom;
using Hi.Milling.MillingTools;
using Hi.MachiningProcs.Pacing;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.Numerical;
using Hi.Scripting;
using Hi.SessionCommands;
using Microsoft.CodeAnalysis;

namespace Hi.MachiningProcs;

/// <summary>
/// One run of the project's mission on the player's thread: walks the player command, reads the NC lines of
/// its files and codes as ISO G code, and turns each motion into machining steps on the strip.
/// </summary>
/// <remarks>
/// The play is plain: linear and circular motions (G0 to G3 in the planes G17 to G19), dwells (G4), absolute and
/// incremental positions (G90/G91), inch and millimetre (G20/G21), feed, spindle and tool words. Each step's
/// time is its length over its feed rate; rapid moves go at <see cref="MachiningSession.RapidFeedrate_mmdmin"/>.
/// Cutting physics are not computed (they are behind the licence). A word the play cannot read is an NC diagnostic.
/// </remarks>
internal sealed class MissionPlay
{
    /// <summary>The most steps one motion is cut into.</summary>
    private const int MaxStepsPerMotion = 10000;

    private readonly LocalProjectService _service;
    private readonly PacePlayer _player;
    private readonly CancellationToken _token;
    private readonly MachiningSession _session;
    private readonly long _generation;
    private readonly bool _shortestRotary;
    private int _stepsBuilt;

    private MissionPlay(LocalProjectService service, PacePlayer player, MachiningSession session, CancellationToken token)
    {
        _service = service;
        _player = player;
        _session = session;
        _token = token;
        _generation = service.ProjectGeneration;
        _shortestRotary = service.MachiningProject?.NcEnv?.EnableShortestRotary == true;
        session.RapidFeedrate_mmdmin = service.MachiningProject?.NcEnv?.RapidFeedrate_mmdmin ?? session.RapidFeedrate_mmdmin;
    }

    /// <summary>The turn of least size that reaches the same angle modulo 360°, in (-180°, 180°].</summary>
    private static double ShortestTurn_deg(double turn_deg)
    {
        var m = turn_deg % 360;
        if (m > 180)
            m -= 360;
        else if (m <= -180)
            m += 360;
        return m;
    }

    /// <summary>Plays the open project's mission on <paramref name="session"/>.</summary>
    public static void Run(LocalProjectService service, PacePlayer player, MachiningSession session, CancellationToken token)
    {
        var project = service.MachiningProject;
        if (project == null)
        {
            service.ReportShell(Severity.ERROR, "Play--NoProject", "No project is open: there is no mission to play.");
            return;
        }
        var play = new MissionPlay(service, player, session, token);
        play.RunCommand(project.PlayerCommand, project.BaseDirectory);
        service.ReportShell(Severity.INFO, "Play--Finished", "The mission was played: {0} step(s) built, {1} step(s) on the strip.",
            play._stepsBuilt, service.ClStrip.StripPosesCount);
    }

    private void CheckGoOn()
    {
        _token.ThrowIfCancellationRequested();
        if (_service.ProjectGeneration != _generation)
            throw new OperationCanceledException("The project changed during the play.");
    }

    private void RunCommand(ISessionCommand? command, string? baseDirectory)
    {
        CheckGoOn();
        switch (command)
        {
            case null:
                return;
            case EnablingWrapper wrapper:
                if (wrapper.IsEnabled)
                    RunCommand(wrapper.Command, baseDirectory);
                return;
            case ListCommand list:
                foreach (var entry in list.CommandEntryList.ToList())
                {
                    if (entry?.IsEnabled == true)
                        RunCommand(entry.Command, baseDirectory);
                }
                return;
            case NcFileCommand file:
                RunFile(file, baseDirectory);
                return;
            case NcCodeCommand code:
                RunLines(string.IsNullOrEmpty(code.Title) ? "NcCode" : code.Title!,
                    (code.NcText ?? "").Replace("\r\n", "\n").Split('\n', '\r'));
                return;
            case ScriptCommand script:
                RunScript(script);
                return;
            default:
                _service.ReportShell(Severity.WARNING, "Play--CommandNotPlayed", "The command {0} is not played by this engine; it is skipped.", command.GetType().Name);
                return;
        }
    }

    private void RunFile(NcFileCommand file, string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(file.NcFile))
        {
            _service.ReportShell(Severity.WARNING, "Play--NcFileNotSet", "An NC file command names no file; it is skipped.");
            return;
        }
        var kind = file.NcKind != NcKind.Unspecified ? file.NcKind : NcKindUtil.DetectByPath(file.NcFile);
        if (kind != NcKind.Nc)
        {
            _service.ReportShell(Severity.WARNING, "Play--KindNotPlayed", "[{0}] is a {1} file; this engine plays NC files only, so it is skipped.", file.NcFile!, kind);
            return;
        }
        var policy = PathPolicy.Current;
        var lines = new List<string>();
        try
        {
            if (!policy.TryResolve(baseDirectory, file.NcFile, PathAccess.Read, out var path, out var refusal)
                || !policy.TryOpenConfirmed(path, FileMode.Open, FileAccess.Read, FileShare.Read, out var stream, out refusal))
            {
                _service.ReportShell(Severity.ERROR, "Play--NcFileRefused", "The NC file [{0}] is not read: {1}", file.NcFile!,
                    PathRefusalUtil.Describe(refusal, file.NcFile));
                return;
            }
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
                lines.Add(line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _service.ReportShell(Severity.ERROR, "Play--NcFileUnreadable", "The NC file [{0}] cannot be read: {1}", file.NcFile!, ex.Message);
            return;
        }
        RunLines(file.NcFile!, lines);
    }

    private void RunScript(ScriptCommand command)
    {
        var title = string.IsNullOrEmpty(command.ScriptTitle) ? "Script" : command.ScriptTitle!;
        var access = _service.ScriptingPolicy.MissionScript;
        if (access == ScriptAccess.Off)
        {
            _service.ReportShell(Severity.WARNING, "Script--Off", "The script [{0}] is not run: Scripting:MissionScript is Off.", title);
            return;
        }
        var script = MissionScriptCheck.CreateScript(command.ScriptText ?? "", _service.ScriptOptions, typeof(SessionShell));
        var check = MissionScriptCheck.Check(script);
        if (check.CompileErrors.Count > 0)
        {
            var first = check.CompileErrors[0];
            _service.ReportShell(Severity.ERROR, "Script--CompileError", "The script [{0}] does not compile: {1} {2} (line {3}).",
                title, first.Id, first.GetMessage(CultureInfo.InvariantCulture), first.Location.GetMappedLineSpan().StartLinePosition.Line + 1);
            return;
        }
        if (access == ScriptAccess.Normal && check.Rejections.Count > 0)
        {
            _service.ReportShell(Severity.ERROR, "Script--NotAllowed", "The script [{0}] is not run: {1}", title, MissionScriptCheck.Describe(check.Rejections[0]));
            return;
        }
        try
        {
            script.RunAsync(_service.SessionShell, cancellationToken: _token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _service.ReportShell(Severity.ERROR, "Script--Failed", "The script [{0}] failed: {1}", title, ex.Message);
        }
    }

    private void RunLines(string path, IReadOnlyList<string> lines)
    {
        var fileIndex = _session.NextFileIndex++;
        _session.NcRunnerSessionState.Initialize(_service.SoftNcRunner);
        _session.IsRunningNcLines = true;
        try
        {
            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                CheckGoOn();
                var ended = RunLine(path, fileIndex, lineIndex, lines[lineIndex]);
                _player.Pace(PaceKind.LineEnd);
                if (ended)
                    break;
            }
        }
        finally
        {
            _session.IsRunningNcLines = false;
        }
    }

    /// <summary>Runs one line; true when it ends the program (M2, M30).</summary>
    private bool RunLine(string path, int fileIndex, int lineIndex, string text)
    {
        var s = _session;
        var sentenceIndex = s.NextSentenceIndex++;
        var sentence = new Sentence([new IndexedFileLine(path, fileIndex, lineIndex, text)]);
        var block = NcBlock.Read(text);
        var scale = s.Inch ? 25.4 : 1.0;

        // Modal words.
        string? motion = null;
        var dwell = false;
        foreach (var g in block.All('G'))
        {
            switch (g)
            {
                case 0: motion = "G0"; break;
                case 1: motion = "G1"; break;
                case 2: motion = "G2"; break;
                case 3: motion = "G3"; break;
                case 4: dwell = true; break;
                case 17: s.Plane = "XY"; break;
                case 18: s.Plane = "ZX"; break;
                case 19: s.Plane = "YZ"; break;
                case 20: s.Inch = true; break;
                case 21: s.Inch = false; break;
                case 90: s.Absolute = true; break;
                case 91: s.Absolute = false; break;
            }
        }
        scale = s.Inch ? 25.4 : 1.0;
        if (motion != null)
            s.Motion = motion;
        if (block.Last('F') is { } f)
            s.Feedrate_mmdmin = f.Value * scale;
        if (block.Last('S') is { } sw)
            s.SpindleSpeed_rpm = sw.Value;
        if (block.Last('T') is { } t)
            s.PendingToolId = (int)t.Value;
        var programEnd = false;
        foreach (var m in block.All('M'))
        {
            switch (m)
            {
                case 3: s.SpindleOn = true; s.SpindleDirection = SpindleDirection.CW; break;
                case 4: s.SpindleOn = true; s.SpindleDirection = SpindleDirection.CCW; break;
                case 5: s.SpindleOn = false; s.SpindleDirection = SpindleDirection.STOP; break;
                case 6: s.ToolId = s.PendingToolId; break;
                case 2:
                case 30: programEnd = true; s.SpindleOn = false; s.SpindleDirection = SpindleDirection.STOP; break;
            }
        }

        // Target.
        var from = s.Position;
        var fromAbc = s.Abc_deg;
        var to = from;
        var toAbc = fromAbc;
        var moves = false;
        if (!dwell)
        {
            for (var axis = 0; axis < 3; axis++)
            {
                if (block.Last("XYZ"[axis]) is { } w)
                {
                    to[axis] = s.Absolute ? w.Value * scale : to[axis] + w.Value * scale;
                    moves = true;
                }
                if (block.Last("ABC"[axis]) is { } r)
                {
                    if (!s.Absolute)
                        toAbc[axis] += r.Value;
                    else if (_shortestRotary)
                        toAbc[axis] += ShortestTurn_deg(r.Value - toAbc[axis]);
                    else
                        toAbc[axis] = r.Value;
                    moves = true;
                }
            }
        }

        var json = PieceJson(block, sentence, s, to, toAbc);
        var piece = new SyntaxPiece(sentenceIndex, sentence, json);
        _service.RaiseSourcedActEntry(new SourcedActEntry(piece, piece));
        foreach (var bad in block.Unreadable)
        {
            _service.NcDiagnosticProgress.Report(new NcDiagnostic(Severity.WARNING, "NcWord--Unreadable", piece,
                "The word [{0}] at column {1} cannot be read by this engine; it is skipped.", bad.Text, bad.Column + 1));
        }
        _service.RaiseSyntaxPieceRan(piece);

        if (dwell)
        {
            // G4 P in milliseconds, or X/U in seconds.
            var seconds = block.Last('P') is { } p ? p.Value / 1000 : block.Last('X')?.Value ?? block.Last('U')?.Value ?? 0;
            BuildSteps(piece, text, from, fromAbc, from, fromAbc, "G4", null, TimeSpan.FromSeconds(Math.Max(0, seconds)));
        }
        else if (moves)
        {
            s.Position = to;
            s.Abc_deg = toAbc;
            if (s.Motion == null)
            {
                _service.NcDiagnosticProgress.Report(new NcDiagnostic(Severity.WARNING, "Nc--NoMotionMode", piece,
                    "A position is given before any motion mode (G0, G1, G2, G3): the position is taken without a move."));
            }
            else
            {
                Arc? arc = null;
                if (s.Motion is "G2" or "G3")
                    arc = ArcOf(block, piece, from, to, s.Motion == "G2", scale);
                BuildSteps(piece, text, from, fromAbc, to, toAbc, s.Motion, arc, null);
            }
        }
        return programEnd;
    }

    private static JsonObject PieceJson(NcBlock block, Sentence sentence, MachiningSession s, vec3d_t to, vec3d_t toAbc)
    {
        var line = sentence.FirstIndexedFileLine!;
        var words = new JsonArray();
        foreach (var w in block.Words)
            words.Add(new JsonObject { ["Letter"] = w.Letter.ToString(), ["Value"] = w.Value, ["Text"] = w.Text });
        var json = new JsonObject
        {
            ["FilePath"] = line.FilePath,
            ["FileIndex"] = line.FileIndex,
            ["LineIndex"] = line.LineIndex,
            ["Words"] = words,
        };
        if (block.Unreadable.Count > 0)
            json["Unreadable"] = new JsonArray(block.Unreadable.Select(u => (JsonNode?)JsonValue.Create(u.Text)).ToArray());
        if (block.Comment != null)
            json["Comment"] = block.Comment;
        if (block.BlockDelete)
            json["BlockDelete"] = true;
        json["Motion"] = s.Motion;
        json["Absolute"] = s.Absolute;
        json["Unit"] = s.Inch ? "inch" : "mm";
        json["Plane"] = s.Plane;
        json["Position"] = new JsonObject
        {
            ["X"] = to.x, ["Y"] = to.y, ["Z"] = to.z,
            ["A"] = toAbc.x, ["B"] = toAbc.y, ["C"] = toAbc.z,
        };
        json["ProgramXyz"] = new JsonObject { ["X"] = to.x, ["Y"] = to.y, ["Z"] = to.z };
        // This engine applies no work offset or transform: the machine stands at the program position.
        json["MachineCoordinateState"] = new JsonObject
        {
            ["X"] = to.x, ["Y"] = to.y, ["Z"] = to.z,
            ["A"] = toAbc.x, ["B"] = toAbc.y, ["C"] = toAbc.z,
        };
        json["Feedrate_mmdmin"] = s.Feedrate_mmdmin;
        json["SpindleSpeed_rpm"] = s.SpindleOn ? s.SpindleSpeed_rpm : 0;
        json["ToolId"] = s.ToolId;
        return json;
    }

    /// <summary>A circular motion in a plane: its centre, radius, signed sweep and the axes of the plane.</summary>
    private sealed record Arc(vec3d_t Center, double Radius, double Sweep_rad, int U, int V, int W);

    private Arc? ArcOf(NcBlock block, SyntaxPiece piece, vec3d_t from, vec3d_t to, bool clockwise, double scale)
    {
        var (u, v, w) = _session.Plane switch { "ZX" => (2, 0, 1), "YZ" => (1, 2, 0), _ => (0, 1, 2) };
        var offsetLetters = "IJK";
        double su = from[u], sv = from[v], eu = to[u], ev = to[v];
        double cu, cv;
        if (block.Last('R') is { } r)
        {
            var radius = r.Value * scale;
            double mu = (su + eu) / 2, mv = (sv + ev) / 2;
            double du = eu - su, dv = ev - sv;
            var chord = Math.Sqrt(du * du + dv * dv);
            if (chord == 0 || chord > 2 * Math.Abs(radius) + 1e-9)
            {
                _service.NcDiagnosticProgress.Report(new NcDiagnostic(Severity.ERROR, "Nc--ArcRadiusTooSmall", piece,
                    "The arc radius R{0} cannot join its end points ({1} mm apart): the motion is taken as a line.", r.Value, chord));
                return null;
            }
            var h = Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4));
            // The centre lies left of the chord for a counter-clockwise arc of positive R.
            var side = (clockwise ? -1 : 1) * Math.Sign(radius);
            cu = mu - side * h * dv / chord;
            cv = mv + side * h * du / chord;
        }
        else
        {
            var iu = block.Last(offsetLetters[u])?.Value * scale ?? 0;
            var iv = block.Last(offsetLetters[v])?.Value * scale ?? 0;
            if (iu == 0 && iv == 0)
            {
                _service.NcDiagnosticProgress.Report(new NcDiagnostic(Severity.ERROR, "Nc--ArcWithoutCenter", piece,
                    "A circular motion gives neither a centre ({0}{1}) nor a radius (R): the motion is taken as a line.", offsetLetters[u], offsetLetters[v]));
                return null;
            }
            cu = su + iu;
            cv = sv + iv;
        }
        var rs = Math.Sqrt((su - cu) * (su - cu) + (sv - cv) * (sv - cv));
        var re = Math.Sqrt((eu - cu) * (eu - cu) + (ev - cv) * (ev - cv));
        if (Math.Abs(rs - re) > Math.Max(0.01, rs * 1e-3))
        {
            _service.NcDiagnosticProgress.Report(new NcDiagnostic(Severity.WARNING, "Nc--ArcRadiusMismatch", piece,
                "The arc's start and end radii differ ({0:F4} mm and {1:F4} mm).", rs, re));
        }
        var a0 = Math.Atan2(sv - cv, su - cu);
        var a1 = Math.Atan2(ev - cv, eu - cu);
        var sweep = a1 - a0;
        if (clockwise)
        {
            while (sweep >= 0) sweep -= 2 * Math.PI;
        }
        else
        {
            while (sweep <= 0) sweep += 2 * Math.PI;
        }
        var center = from;
        center[u] = cu;
        center[v] = cv;
        return new Arc(center, rs, sweep, u, v, w);
    }

    private static vec3d_t PointAt(vec3d_t from, vec3d_t to, Arc? arc, double fraction)
    {
        if (arc == null)
            return from + (to - from) * fraction;
        var p = from;
        var a0 = Math.Atan2(from[arc.V] - arc.Center[arc.V], from[arc.U] - arc.Center[arc.U]);
        var a = a0 + arc.Sweep_rad * fraction;
        p[arc.U] = arc.Center[arc.U] + arc.Radius * Math.Cos(a);
        p[arc.V] = arc.Center[arc.V] + arc.Radius * Math.Sin(a);
        p[arc.W] = from[arc.W] + (to[arc.W] - from[arc.W]) * fraction;
        if (fraction >= 1)
            p = to;
        return p;
    }

    private static double PathLength(vec3d_t from, vec3d_t to, Arc? arc)
    {
        if (arc == null)
            return (to - from).Length;
        var planar = Math.Abs(arc.Radius * arc.Sweep_rad);
        var helix = to[arc.W] - from[arc.W];
        return Math.Sqrt(planar * planar + helix * helix);
    }

    private void BuildSteps(SyntaxPiece piece, string text, vec3d_t from, vec3d_t fromAbc, vec3d_t to, vec3d_t toAbc,
        string motion, Arc? arc, TimeSpan? dwell)
    {
        var s = _session;
        var length = PathLength(from, to, arc);
        var rotary = (toAbc - fromAbc).Length;
        var rapid = motion == "G0";
        var feed = rapid ? s.RapidFeedrate_mmdmin : s.Feedrate_mmdmin;
        var spindle = s.SpindleOn ? s.SpindleSpeed_rpm : 0;
        TimeSpan total;
        if (dwell is { } d)
        {
            total = d;
        }
        else if (feed > 0)
        {
            // The feed applies to the combined move: millimetres and degrees alike (ISO convention).
            var combined = Math.Sqrt(length * length + rotary * rotary);
            total = TimeSpan.FromMinutes(combined / feed);
        }
        else
        {
            total = TimeSpan.Zero;
        }

        var count = 1;
        if (dwell == null && !rapid && length > 0)
        {
            var stepLength = s.ResolutionMode switch
            {
                NcResolutionMode.Fixed => s.ResolutionValue,
                NcResolutionMode.FeedPerCycle when spindle > 0 => feed / spindle * s.ResolutionValue,
                // The tool's flute count is not known to this engine: a tooth pass is taken as a revolution.
                NcResolutionMode.FeedPerTooth when spindle > 0 => feed / spindle * s.ResolutionValue,
                _ => 0,
            };
            if (stepLength > 0)
                count = (int)Math.Clamp(Math.Ceiling(length / stepLength - 1e-9), 1, MaxStepsPerMotion);
        }

        var flags = dwell != null ? "Dwell" : rapid ? "Rapid" : arc != null ? (motion == "G2" ? "ArcCW" : "ArcCCW") : "Linear";
        var line = piece.Sentence!.FirstIndexedFileLine!;
        var tool = _service.MachiningToolHouse is { } house && house.TryGetValue(s.ToolId, out var held) ? held as MillingTool : null;
        for (var k = 0; k < count; k++)
        {
            CheckGoOn();
            var f0 = (double)k / count;
            var f1 = (double)(k + 1) / count;
            var p0 = PointAt(from, to, arc, f0);
            var p1 = PointAt(from, to, arc, f1);
            var duration = total / count;
            var step = new MachiningStep
            {
                SentenceIndex = piece.SentenceIndex,
                SourceCommand = piece,
                FileNo = line.FileIndex,
                LineNo = line.LineIndex + 1,
                FilePath = line.FilePath,
                LineText = text,
                FlagsText = flags,
                BeginTimecode = s.Time,
                StepDuration = duration,
                EndTimecode = s.Time + duration,
                ToolId = s.ToolId,
                SpindleSpeed_rpm = spindle,
                Feedrate_mmdmin = dwell != null ? 0 : feed,
                ActualTipFeedrate_mmdmin = duration > TimeSpan.Zero ? length / count / duration.TotalMinutes : 0,
                IsRapid = rapid,
                FeedPerCycle_mm = spindle > 0 && dwell == null ? feed / spindle : double.NaN,
                SpindleCyclePeriod_s = spindle > 0 ? 60 / spindle : double.NaN,
                BeginSpindleAngle_deg = s.SpindleAngle_deg,
                BeginCl = p0,
                Cl = p1,
                Abc_deg = fromAbc + (toAbc - fromAbc) * f1,
                MoveOnProgramCoordinate = p1 - p0,
                MovingLength_mm = length / count,
                MachineMotionStep = new MachineMotionStep { ToolId = s.ToolId, SpindleDirection = s.SpindleDirection },
                MachiningTool = tool,
            };
            s.Time = step.EndTimecode;
            s.SpindleAngle_deg = (s.SpindleAngle_deg + spindle * 360 * duration.TotalMinutes) % 360;
            var pre = s.LastStep;
            _service.ClStrip.Append(step);
            s.LastStep = step;
            _stepsBuilt++;
            if (dwell == null && !rapid && feed <= 0 && length + rotary > 0)
            {
                _service.StepDiagnosticProgress.Report(new StepDiagnostic(Severity.WARNING, "Step--NoFeedrate", step.StepIndex, piece,
                    "Step {0} is a feed motion without a feed rate (F): it takes no time.", step.StepIndex));
            }
            _service.RaiseMachiningStepBuilt(pre!, step);
            _service.MachiningActRunner.PostStep(step);
            _player.Pace(PaceKind.Step);
        }
    }
}
