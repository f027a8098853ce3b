using System.Text.Json;
using System.Text.Json.Nodes;
using Hi.Common.FileLines;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Syntaxs;
using Hi.SessionCommands;

namespace SyleMex_webservice.Execution
{
    /// <summary>
    /// Retains the NC syntax pieces that ran so the scanner page can resolve an NC line
    /// back to its parse result.
    ///
    /// <para><see cref="_pieceBySentence"/> keeps the newest piece per sentence index and feeds
    /// the step lookups, while <see cref="_invocationByFileIndex"/> keeps one invocation per
    /// file index with the pieces of its lines. Each invocation nests under the invocation
    /// running one call level above it.</para>
    ///
    /// <para>Invocations of one file that share a node key are passes of one branch;
    /// <see cref="GetPass"/> reports how many a node key holds and which one an invocation is.</para>
    /// </summary>
    public class NcProgramRegistryService : IDisposable
    {
        private readonly object _gate = new();
        private readonly Dictionary<int, SyntaxPiece> _pieceBySentence = new();
        private readonly Dictionary<int, int> _previousSentence = new();
        private SyntaxPiece? _lastPiece;
        private int _lastCallDepth;
        private bool _lastIsReturn;
        private FileInvocation? _lastInvocation;
        private bool _sentenceIndexReused;
        private readonly Dictionary<SyntaxPiece, string[]> _callSites = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<int, FileInvocation> _invocationByFileIndex = new();
        private readonly List<FileInvocation> _invocationOrder = new();
        private readonly List<FileInvocation?> _runningAtDepth = new();
        private readonly Dictionary<SyntaxPiece, (int First, int Last)> _stepsByPiece = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<int, (int First, int Last)> _stepsBySentence = new();
        private bool _disposed;

        private LocalProjectService ProjectService { get; }
        private ILogger<NcProgramRegistryService> Logger { get; }

        public NcProgramRegistryService(LocalProjectService projectService, ILogger<NcProgramRegistryService> logger)
        {
            ProjectService = projectService;
            Logger = logger;

            // Every handler takes _gate before touching state, so the public lookups see the
            // registry either before or after a whole update.
            ProjectService.OnSyntaxPieceRan += OnSyntaxPieceRan;
            ProjectService.MachiningStepBuilt += OnMachiningStepBuilt;
            ProjectService.ClStrip.Cleared += OnClStripCleared;
            ProjectService.PacePlayer.ResetedEvent += OnReset;
            ProjectService.MachiningProjectChanged += OnMachiningProjectChanged;
            ProjectService.OnNcPipelineReset += OnNcPipelineReset;
        }


        /// <summary>
        /// Records an executed piece and grows the invocation tree from its file and call depth.
        /// </summary>
        /// <param name="piece">Executed NC syntax piece.</param>
        private void OnSyntaxPieceRan(SyntaxPiece piece)
        {
            if (piece == null) return;


            var firstLine = piece.Sentence?.FirstIndexedFileLine;
            var json = piece.JsonObject;
            var callDepth = CallDepth(json);
            var isReturn = json?["SubProgramReturn"] != null;
            bool outOfFile = firstLine == null || firstLine.FileIndex < 0;

            lock (_gate)
            {
                // A piece outside any file after recorded data restarts the mapping.
                if (outOfFile && _pieceBySentence.Count > 0) ClearAllLocked();

                if (_pieceBySentence.TryGetValue(piece.SentenceIndex, out var prev) && prev != piece)
                {
                    // Once set, the flag stays set until the next full clear, and GetPreviousPiece
                    // answers null for every piece from then on.
                    _sentenceIndexReused = true;
                }
                _pieceBySentence[piece.SentenceIndex] = piece;
                if (_lastPiece != null)
                {
                    // This links by sentence index, not by piece, so the chain is only answered
                    // while no index has been reused. Pieces outside a file take part in the chain
                    // too.
                    _previousSentence[piece.SentenceIndex] = _lastPiece.SentenceIndex;
                }

                // Pieces outside a file are not file execution. They still anchor the last-ran marker.
                if (outOfFile)
                {
                    _lastPiece = piece;
                    _lastCallDepth = callDepth;
                    _lastIsReturn = isReturn;
                    // With no invocation recorded, the next repetition record is treated as an
                    // entry.
                    _lastInvocation = null;
                    return;
                }

                // A file index opens one invocation on its first piece, and every later piece with
                // the same index extends that invocation.
                if (!_invocationByFileIndex.TryGetValue(firstLine.FileIndex, out var invocation))
                {
                    // A return whose frame is already popped reports one depth less than
                    // the file it leaves.
                    var repRecord = RepRecordOf(json);
                    var depth = isReturn && ReturnPopped(json) ? callDepth + 1 : callDepth;
                    var parent = ResolveParent(piece, depth);
                    var filePath = firstLine.FilePath ?? "";
                    // Node keys chain the parent's key with the upper-cased, slash-normalized
                    // path, so passes of one file under one caller branch share a key. A root key
                    // starts with a bare newline. For example, under parent key "\nMAIN.NC" the
                    // file "sub\a.nc" gets "\nMAIN.NC\nSUB/A.NC".
                    var nodeKey = parent?.NodeKey + "\n" + Normalize(filePath).ToUpperInvariant();
                    var callLabel = ResolveCallLabel(json, filePath, depth, nodeKey);
                    invocation = new FileInvocation
                    {
                        FileIndex = firstLine.FileIndex,
                        FilePath = filePath,
                        Depth = depth,
                        Parent = parent,
                        NodeKey = nodeKey,
                        CallLabel = callLabel,
                        Trigger = callLabel ?? ResolveNoCallTrigger(filePath),
                        FirstSentenceIndex = piece.SentenceIndex,
                        LastSentenceIndex = piece.SentenceIndex,
                        RepRecord = repRecord
                    };
                    _invocationByFileIndex.Add(firstLine.FileIndex, invocation);
                    _invocationOrder.Add(invocation);
                    // The piece that ran before a called file is its call site; the call
                    // sections of the new file's first piece are recorded there.
                    if (_lastPiece != null && IsCallTrigger(json, depth, repRecord))
                    {
                        _callSites[_lastPiece] = CallSectionsOf(json);
                    }
                }
                invocation.LastSentenceIndex = piece.SentenceIndex;
                // TryAdd keeps the first piece of a line, so a line that runs again still maps to
                // its first run. _pieceBySentence keeps the newest instead.
                invocation.PieceByLine.TryAdd(firstLine.LineIndex, piece);
                // This is called for every piece, not only openings, so the first piece back in a
                // caller closes the deeper slots.
                MarkRunning(invocation);

                _lastPiece = piece;
                _lastCallDepth = callDepth;
                _lastIsReturn = isReturn;
                _lastInvocation = invocation;
            }
        }

        /// <summary>
        /// True when a newly opened file was entered by a call: one level deeper than the last
        /// piece that was not a return, the first iteration of a repeat, or a repetition entry.
        /// </summary>
        private bool IsCallTrigger(JsonObject? firstBodyJson, int firstBodyDepth, string? repRecord)
        {
            // One level deeper counts as a call only when the last piece was not a return.
            if (firstBodyDepth == _lastCallDepth + 1) return !_lastIsReturn;
            // The kind check keeps GetValue<int> off non-number values. Only the first iteration
            // of a repeat counts as entering the file.
            if (firstBodyJson?["SiemensRepeat"] is JsonObject repeat
                && repeat["Iteration"] is { } iteration
                && iteration.GetValueKind() == JsonValueKind.Number
                && repeat["Iteration"]!.GetValue<int>() == 1) return true;
            return repRecord != null && IsRepSectionEntry(repRecord);
        }

        private bool IsRepSectionEntry(string repRecord)
        {
            // Right after a return, a repetition record is not a new entry.
            if (_lastIsReturn) return false;
            var last = _lastInvocation;
            // With no invocation recorded, or one not entered through a repetition, any repetition
            // record opens an entry.
            if (last == null || !last.IsRepSection) return true;
            // The same record as the running repetition section is a further pass of it, not a new
            // entry.
            if (last.RepRecord == repRecord) return false;
            // A different record counts only when the last piece carried that same record.
            return RepRecordOf(_lastPiece?.JsonObject) == repRecord;
        }

        /// <summary>The Heidenhain call record of a piece as JSON text, when it carries a repetition.</summary>
        private static string? RepRecordOf(JsonObject? json)
        {
            try
            {
                // Records compare as JSON text, so two records match only when their properties,
                // values and order match exactly. Any failure reads as no repetition.
                return json?["HeidenhainCall"] is JsonObject call && call["Rep"] != null
                    ? call.ToJsonString()
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The call section keys a piece's JSON carries, in order.</summary>
        private static string[] CallSectionsOf(JsonObject? firstBodyJson)
        {
            return firstBodyJson == null
                ? Array.Empty<string>()
                : CallSectionKeys.Where(key => firstBodyJson[key] != null).ToArray();
        }

        /// <summary>True when a piece's call stack carries no AddedBy record.</summary>
        private static bool ReturnPopped(JsonObject? json)
        {
            return json?["CallStack"] is JsonObject stack && stack["AddedBy"] == null;
        }

        private static int CallDepth(JsonObject? json)
        {
            try
            {
                // A missing call stack or frames array, or a failure reading them, counts as depth
                // 0.
                return json?["CallStack"] is JsonObject stack ? stack["Frames"] is JsonArray frames ? frames.Count : 0 : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The invocation running one call level up from a new file — its caller. The piece's
        /// top frame supplies the caller's path for the debug log only.
        /// </summary>
        private FileInvocation? ResolveParent(SyntaxPiece piece, int depth)
        {
            // Files at depth 0 or below have no caller and become roots.
            if (depth <= 0) return null;
            var parent = depth - 1 < _runningAtDepth.Count ? _runningAtDepth[depth - 1] : null;

            // GetTopCallerFilePath is only called when debug logging is on, and its result never
            // changes the returned parent.
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                var fileIndex = piece.Sentence?.FirstIndexedFileLine?.FileIndex ?? -1;
                var callerFilePath = CallStackUtil.GetTopCallerFilePath(piece.JsonObject);
                if (parent == null)
                {
                    Logger.LogDebug(
                        "FileIndex {FileIndex} opened at call depth {Depth} with no pass running at depth {ParentDepth} (its top frame names {CallerPath}); listed as a root",
                        fileIndex, depth, depth - 1, callerFilePath);
                }
                else if (!string.IsNullOrEmpty(callerFilePath) && !PathEquals(parent.FilePath, callerFilePath))
                {
                    Logger.LogDebug(
                        "FileIndex {FileIndex} opened at call depth {Depth} under FileIndex {ParentIndex} ({ParentPath}); its top frame names {CallerPath}",
                        fileIndex, depth, parent.FileIndex, parent.FilePath, callerFilePath);
                }
            }

            return parent;
        }

        /// <summary>Marks an invocation as running at its depth, closing any deeper branch it returns to.</summary>
        private void MarkRunning(FileInvocation invocation)
        {
            // Truncating to depth + 1 drops every deeper slot, so returning to a caller ends its
            // callees. For example, slots [A, B, C] and an invocation X at depth 1 give [A, X]. X
            // at depth 3 with slots [A] gives [A, null, null, X].
            var depth = invocation.Depth;
            if (_runningAtDepth.Count > depth + 1)
                _runningAtDepth.RemoveRange(depth + 1, _runningAtDepth.Count - depth - 1);
            // Null padding leaves skipped depths without a caller, and ResolveParent then lists a
            // file opened under such a gap as a root.
            while (_runningAtDepth.Count < depth)
                _runningAtDepth.Add(null);
            if (_runningAtDepth.Count == depth) _runningAtDepth.Add(invocation);
            else _runningAtDepth[depth] = invocation;
        }

        /// <summary>
        /// The call label a file opening runs under: taken from the first piece's own call
        /// record when it names the file, else from the invocation already running at that
        /// depth with the same node key, else from the last piece's call record.
        /// </summary>
        private string? ResolveCallLabel(JsonObject? firstJson, string filePath, int openDepth, string nodeKey)
        {
            // Files at depth 0 get no label, so their trigger comes from ResolveNoCallTrigger.
            if (openDepth == 0) return null;
            var fromBody = CallLabelNaming(firstJson, filePath, BodyCallRecordKeys);
            if (fromBody != null) return fromBody;
            // The new invocation is not marked running yet, so this slot still holds the previous
            // invocation at this depth. When that invocation shares the node key, the new pass
            // inherits its label.
            if (openDepth < _runningAtDepth.Count && _runningAtDepth[openDepth] is { } caller
                && caller.NodeKey == nodeKey) return caller.CallLabel;
            return CallLabelNaming(_lastPiece?.JsonObject, filePath, CallLineRecordKeys);
        }

        /// <summary>
        /// The term of the first call record among <paramref name="keys"/> whose file name matches
        /// the file's name, followed by its P value when present.
        /// </summary>
        private static string? CallLabelNaming(JsonObject? json, string filePath, string[] keys)
        {
            if (json == null) return null;
            var file = Normalize(filePath);
            // This keeps the text after the last slash once backslashes are normalized, so
            // "C:\progs\O100.nc" gives "O100.nc". A path ending in a slash, or an empty path,
            // gives an empty name and no label.
            var name = file[(file.LastIndexOf('/') + 1)..];
            if (name.Length == 0) return null;
            foreach (var key in keys)
            {
                if (json[key] is not JsonObject call) continue;
                // FileName must be a JSON string. TextOf yields null for numbers, which never
                // match.
                if (!string.Equals(TextOf(call["FileName"]), name, StringComparison.OrdinalIgnoreCase)) continue;
                var term = TextOf(call["Term"]) ?? "call";
                var error = call["P"];
                // For example, Term "M98" with P 1000 gives "M98 P1000". Without a Term the label
                // starts with "call".
                return error == null ? term : $"{term} P{error}";
            }
            return null;
        }

        private static string? TextOf(JsonNode? node)
        {
            // Only string values are read; numbers, objects and arrays give null.
            return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        }

        private string ResolveNoCallTrigger(string filePath)
        {
            // A file with the same path already opened before is a re-entry.
            return _invocationOrder.Any(e => PathEquals(e.FilePath, filePath)) ? "re-entry" : "top";
        }

        private void OnMachiningStepBuilt(MachiningStep preStep, MachiningStep step)
        {
            // Steps with a negative sentence index are ignored entirely.
            if (step == null || step.SentenceIndex < 0) return;
            lock (_gate)
            {
                // Only steps whose source command is a syntax piece feed the per-piece ranges. The
                // per-sentence span takes every step with an index.
                if (step.SourceCommand is SyntaxPiece piece)
                {
                    // Ranges widen by min and max, so steps arriving out of order still give the
                    // full span. For example, steps 7, 4 and 9 give (4, 9).
                    _stepsByPiece[piece] = _stepsByPiece.TryGetValue(piece, out var range)
                        ? (Math.Min(range.First, step.StepIndex), Math.Max(range.Last, step.StepIndex))
                        : (step.StepIndex, step.StepIndex);
                }
                _stepsBySentence[step.SentenceIndex] = _stepsBySentence.TryGetValue(step.SentenceIndex, out var span)
                    ? (Math.Min(span.First, step.StepIndex), Math.Max(span.Last, step.StepIndex))
                    : (step.StepIndex, step.StepIndex);
            }
        }

        /// <summary>
        /// Step bookkeeping only: the file tree and scanner markers survive a cleared strip.
        /// </summary>
        private void OnClStripCleared()
        {
            lock (_gate)
            {
                _stepsByPiece.Clear();
                _stepsBySentence.Clear();
            }
        }

        private void OnReset()
        {
            ClearAll();
        }

        private void OnMachiningProjectChanged(MachiningProject project, string projectPath)
        {
            ClearAll();
        }

        private void OnNcPipelineReset()
        {
            ClearAll();
        }

        private void ClearAll()
        {
            lock (_gate)
            {
                ClearAllLocked();
            }
        }

        /// <summary>
        /// Callers must hold _gate.
        /// </summary>
        private void ClearAllLocked()
        {
            _pieceBySentence.Clear();
            _previousSentence.Clear();
            _lastPiece = null;
            _lastCallDepth = 0;
            _lastIsReturn = false;
            _lastInvocation = null;
            _sentenceIndexReused = false;
            _callSites.Clear();
            _invocationByFileIndex.Clear();
            _invocationOrder.Clear();
            _runningAtDepth.Clear();
            _stepsByPiece.Clear();
            _stepsBySentence.Clear();
        }

        /// <summary>True once the run has produced any NC execution data.</summary>
        public bool HasData
        {
            get { lock (_gate) return _pieceBySentence.Count > 0; }
        }

        /// <summary>Program file tree for the scanner page.</summary>
        public List<ProgramFileNodeDto> GetFileTree()
        {
            var roots = new List<ProgramFileNodeDto>();
            var nodes = new Dictionary<FileInvocation, ProgramFileNodeDto>();
            List<string> titles;

            lock (_gate)
            {
                // Execution order grows the tree: every file nests under the node of its parent
                // invocation, and invocations of one path among the same siblings share a node.
                foreach (var invocation in _invocationOrder)
                {
                    // A parent opens before its children, so its node is already in the map when a
                    // child is placed.
                    var parentNode = invocation.Parent != null ? nodes.GetValueOrDefault(invocation.Parent) : null;
                    var siblings = parentNode?.Children ?? roots;
                    // Grouping by path among siblings puts passes of one file under the same
                    // caller node into one node.
                    var node = siblings.FirstOrDefault(n => PathEquals(n.Path, invocation.FilePath));
                    if (node == null)
                    {
                        node = new ProgramFileNodeDto(invocation.FilePath);
                        siblings.Add(node);
                    }
                    // The pass number is the node's invocation count before this entry, so passes
                    // are numbered from 0 in execution order.
                    node.Invocations.Add(new ProgramInvocationDto(
                        invocation.FileIndex,
                        node.Invocations.Count,
                        invocation.Trigger,
                        invocation.FirstSentenceIndex,
                        invocation.LastSentenceIndex,
                        invocation.PieceByLine.Count));
                    nodes[invocation] = node;
                }
            }

            // Mission-listed files that nothing executed yet join as placeholder roots.
            foreach (var path in GetMissionNcFiles())
            {
                // Mission files are read outside the lock. A path already in the tree from
                // execution is not added again.
                if (roots.Any(n => PathEquals(n.Path, path))) continue;
                roots.Add(new ProgramFileNodeDto(path));
            }
            titles = GetMissionInlineTitles();
            foreach (var title in titles)
            {
                // An inline title that matches an executed root's path is not added twice.
                if (roots.Any(n => PathEquals(n.Path, title))) continue;
                roots.Add(new ProgramFileNodeDto(title));
            }

            // Roots named by an inline NC code entry are marked inline.
            foreach (var root in roots)
                root.Inline = titles.Any(t => PathEquals(t, root.Path));

            return roots;
        }

        private List<string> GetMissionNcFiles()
        {
            var result = new List<string>();
            WalkMission(command =>
            {
                if (command is NcFileCommand file && !string.IsNullOrEmpty(file.NcFile))
                    result.Add(file.NcFile);
            });
            return result;
        }

        /// <summary>Titles of the mission's inline NC code entries.</summary>
        private List<string> GetMissionInlineTitles()
        {
            var result = new List<string>();
            WalkMission(command =>
            {
                if (command is NcCodeCommand code && !string.IsNullOrEmpty(code.Title))
                    result.Add(code.Title);
            });
            return result;
        }

        /// <summary>Source text of an inline NC code entry, matched case-insensitively by title.</summary>
        public string? GetInlineNcText(string path)
        {
            string? result = null;
            WalkMission(command =>
            {
                if (result != null) return;
                // The first matching entry wins. An entry with no text yields an empty string, so
                // null only means no title matched.
                if (command is NcCodeCommand code && !string.IsNullOrEmpty(code.Title) && PathEquals(code.Title, path))
                    result = code.NcText ?? "";
            });
            return result;
        }

        private void WalkMission(Action<ISessionCommand> visit)
        {
            void Walk(ISessionCommand? command)
            {
                if (command == null) return;
                visit(command);
                if (command is ListCommand list)
                {
                    // A disabled entry is skipped together with everything nested under it.
                    foreach (var entry in list.CommandEntryList)
                        if (entry.IsEnabled) Walk(entry.Command);
                }
            }
            try
            {
                Walk(ProjectService.MachiningProject?.PlayerCommand);
            }
            catch (Exception ex)
            {
                // A failed walk is logged, and the callers keep whatever was collected before the
                // failure.
                Logger.LogWarning(ex, "Walking mission commands failed");
            }
        }

        /// <summary>The newest piece recorded for a sentence index.</summary>
        public SyntaxPiece? GetPieceBySentence(int sentenceIndex)
        {
            lock (_gate)
            {
                return _pieceBySentence.GetValueOrDefault(sentenceIndex);
            }
        }

        /// <summary>The first piece executed for one source line of a file execution.</summary>
        public SyntaxPiece? GetPieceByLine(int fileIndex, int lineIndex)
        {
            lock (_gate)
            {
                return _invocationByFileIndex.TryGetValue(fileIndex, out var invocation)
                    ? invocation.PieceByLine.GetValueOrDefault(lineIndex)
                    : null;
            }
        }

        /// <summary>The piece that ran immediately before the given one, while no sentence index was reused.</summary>
        public SyntaxPiece? GetPreviousPiece(SyntaxPiece? piece)
        {
            if (piece == null) return null;
            lock (_gate)
            {
                // This answers only for the newest piece of its sentence index, and only while no
                // index has been reused.
                if (_sentenceIndexReused
                    || !_pieceBySentence.TryGetValue(piece.SentenceIndex, out var current) || current != piece
                    || !_previousSentence.TryGetValue(piece.SentenceIndex, out var previous))
                    return null;
                return _pieceBySentence.GetValueOrDefault(previous);
            }
        }

        /// <summary>How many passes a file's leaf merges — execution order among files with one node key — and which one.</summary>
        public (int Index, int Count) GetPass(int fileIndex)
        {
            lock (_gate)
            {
                // An unknown file index gives (-1, 0).
                if (!_invocationByFileIndex.TryGetValue(fileIndex, out var target))
                    return (-1, 0);
                var index = -1;
                var count = 0;
                foreach (var invocation in _invocationOrder)
                {
                    // For example, if three invocations share the key and the target ran second,
                    // the result is (1, 3).
                    if (!string.Equals(invocation.NodeKey, target.NodeKey, StringComparison.Ordinal)) continue;
                    if (ReferenceEquals(invocation, target)) index = count;
                    count++;
                }
                return (index, count);
            }
        }

        /// <summary>The call section keys recorded for a piece that led into a file, when any were.</summary>
        public string[]? GetCallSections(SyntaxPiece? piece)
        {
            if (piece == null) return null;
            lock (_gate)
            {
                return _callSites.GetValueOrDefault(piece);
            }
        }

        public (int First, int Last)? GetStepsOfPiece(SyntaxPiece? piece)
        {
            if (piece == null) return null;
            lock (_gate)
            {
                return _stepsByPiece.TryGetValue(piece, out var range) ? range : null;
            }
        }

        /// <summary>Execution marks of a file's lines in a line range.</summary>
        public List<ProgramLineMarkDto> GetLineMarks(int fileIndex, int lineBegin, int lineEnd)
        {
            var marks = new List<ProgramLineMarkDto>();
            lock (_gate)
            {
                if (!_invocationByFileIndex.TryGetValue(fileIndex, out var invocation))
                    return marks;
                var pieces = invocation.PieceByLine;
                for (var i = LowerBound(pieces.Keys, lineBegin); i < pieces.Count && pieces.Keys[i] < lineEnd; i++)
                {
                    var piece = pieces.Values[i];
                    // (-1, -1) marks a line whose piece has no steps built, or whose steps were
                    // cleared with the strip.
                    var steps = _stepsByPiece.TryGetValue(piece, out var range) ? range : (-1, -1);
                    marks.Add(new ProgramLineMarkDto(pieces.Keys[i], piece.SentenceIndex, steps.Item1, steps.Item2));
                }
            }
            return marks;
        }

        public (int First, int Last)? GetStepsOfSentence(int sentenceIndex)
        {
            lock (_gate)
            {
                return _stepsBySentence.TryGetValue(sentenceIndex, out var range) ? range : null;
            }
        }

        /// <summary>
        /// Returns the first position whose key is not below the value, or the count when every key
        /// is below it.
        /// </summary>
        private static int LowerBound(IList<int> sortedKeys, int value)
        {
            int lo = 0, hi = sortedKeys.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sortedKeys[mid] < value) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        private static bool PathEquals(string? a, string? b)
        {
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string? path)
        {
            // Null becomes an empty path, so PathEquals treats null and "" as equal.
            return (path ?? "").Replace('\\', '/');
        }

        public void Dispose()
        {
            // Repeat calls do nothing, so the handlers are removed only once.
            if (_disposed) return;
            _disposed = true;

            ProjectService.OnSyntaxPieceRan -= OnSyntaxPieceRan;
            ProjectService.MachiningStepBuilt -= OnMachiningStepBuilt;
            ProjectService.ClStrip.Cleared -= OnClStripCleared;
            ProjectService.PacePlayer.ResetedEvent -= OnReset;
            ProjectService.MachiningProjectChanged -= OnMachiningProjectChanged;
            ProjectService.OnNcPipelineReset -= OnNcPipelineReset;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sections that carry a call to another program, in the order they are reported.
        /// </summary>
        private static readonly string[] CallSectionKeys =
            { "SubProgramCall", "FanucMacroCall", "HeidenhainCall", "SiemensCall", "SiemensRepeat" };

        /// <summary>
        /// Sections whose call record in a file's first piece may name the file being opened.
        /// </summary>
        private static readonly string[] BodyCallRecordKeys =
            { "SubProgramCall", "FanucMacroCall" };

        /// <summary>The path-carrying sections a caller's piece sends its call through.</summary>
        private static readonly string[] CallLineRecordKeys =
            { "SubProgramCall", "FanucMacroCall", "FanucModalMacro" };

        /// <summary>
        /// One execution branch of a program file: the run from its first command to its last.
        /// Invocations that share a node key merge into one tree leaf.
        /// </summary>
        public class FileInvocation
        {
            public int FileIndex { get; init; }
            public string FilePath { get; init; }
            public FileInvocation? Parent { get; init; }
            public int Depth { get; init; }

            /// <summary>Identity of the leaf this invocation merges into.</summary>
            public string NodeKey { get; init; }

            /// <summary>What opened this file: its call label, or "top" or "re-entry" when it has none.</summary>
            public string Trigger { get; set; }

            /// <summary>The call term that opened this file, with its P value when present.</summary>
            public string? CallLabel { get; init; }
            public int FirstSentenceIndex { get; set; }
            public int LastSentenceIndex { get; set; }

            /// <summary>True when this invocation was entered through a repetition record.</summary>
            public bool IsRepSection => RepRecord != null;

            /// <summary>The repetition call record this invocation was entered with.</summary>
            public string? RepRecord { get; init; }

            /// <summary>Pieces of this invocation keyed by source line — the first piece of each line.</summary>
            public SortedList<int, SyntaxPiece> PieceByLine { get; } = new();
        }
    }

    /// <summary>One node of the program file tree.</summary>
    public class ProgramFileNodeDto
    {
        public ProgramFileNodeDto(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>True when the mission lists the entry as inline NC code.</summary>
        public bool Inline { get; set; }

        /// <summary>
        /// Invocations merged into this node, one entry per execution branch. Empty on
        /// nodes that nothing executed.
        /// </summary>
        public List<ProgramInvocationDto> Invocations { get; } = new();

        public List<ProgramFileNodeDto> Children { get; } = new();
    }
}
