/*
 * Serves Monaco-shaped completion items for C# script text by running Roslyn's completion engine
 * over a lazily built AdhocWorkspace that holds two script projects, one with a SessionShell host
 * object and one without. GetCompletionsAsync checks the scripting policy, calls EnsureInit, wraps
 * the text in the shared import prefix (and, for the step-variable context, inside a step lambda),
 * adds it as a fresh document to a solution snapshot and asks Roslyn for items at the shifted
 * cursor. Items whose SortText starts with '~' are dropped, descriptions are fetched only for
 * items matching the first identifier character before the cursor, and each item becomes a
 * CompletionItemDto through ExtractFirstLine, BuildInsertText and MapKind. EnsureInit builds the
 * workspace, the completion service, both project ids and the prefix once under a lock, and
 * publishes _workspace last so a non-null workspace means every other field is ready.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hi.MachiningProcs;
using Hi.MillingForces;
using Hi.MachiningSteps;
using Hi.Physics;
using Hi.Scripting;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.Extensions.Logging;


namespace SyleMex_webservice.Missions {

    /// <summary>
    /// Provides auto-completion for inline csx scripts.
    /// </summary>
    public class ScriptCompletionService
    {
        /// <summary>
        /// Source of the scripting policy, read on every request, and of the ScriptOptions
        /// (imports, references, resolver), read once during initialization.
        /// </summary>
        private readonly LocalProjectService _local;
        private readonly ILogger<ScriptCompletionService> _logger;

        // Reuse the scripting project/Roslyn workspace per context.
        public const string ScriptContext = "script";
        /// <summary>
        /// Only an exact match with this value selects the step-variable project; null or any other
        /// context string uses the script project.
        /// </summary>
        public const string StepVariableContext = "step-variable";

        /// <summary>
        /// Written last in EnsureInit through Volatile.Write, so readers that see it non-null can
        /// rely on the project ids, completion service and prefix already being set.
        /// </summary>
        private AdhocWorkspace _workspace;
        private ProjectId _projectId;
        private ProjectId _stepVariableProjectId;
        private CompletionService _completionService;
        /// <summary>
        /// Using lines placed before every request's text; cursor positions must be shifted by its
        /// length to land in the user's text.
        /// </summary>
        private string _scriptPrefix;
        /// <summary>
        /// Guards only the one-time construction in EnsureInit; requests themselves take no lock.
        /// </summary>
        private readonly object _initLock = new();

        public ScriptCompletionService(
            LocalProjectService local,
            ILogger<ScriptCompletionService> logger )
        {
            _local = local;
            _logger=logger;
        }

        public async Task<IReadOnlyList<CompletionItemDto>>
            GetCompletionsAsync(
                string scriptText,
                int position,
                string context = null,
                System.Threading.CancellationToken ct = default )
        {
            // A null script is treated as empty, and the cursor is clamped into the text, so
            // position 50 on a 10-character script becomes 10 and a negative position becomes 0.
            if ( scriptText == null ) scriptText = "";
            position=Math.Clamp( position, 0, scriptText.Length );

            bool IsStepVariableContext = context==StepVariableContext;
            var policy = _local.ScriptingPolicy;
            // When the policy for this context is Off the method returns before EnsureInit, so a
            // fully disabled service never builds the Roslyn workspace.
            if ( (IsStepVariableContext ? policy.StepFormula : policy.MissionScript)==ScriptAccess.Off )
                return Array.Empty<CompletionItemDto>();
            EnsureInit();

            // Build a complete compilation unit: the import prefix plus the script text
            // (wrapped into a step lambda for the step-variable context).
            string topStaticPrefix = IsStepVariableContext
                ? _scriptPrefix + "new System.Func<Hi.MachiningSteps.MachiningStep, double?>[]\n" +
                    "{\n(" +
                    "(Hi.MachiningSteps.MachiningStep step) =>\n"
                : _scriptPrefix;
            // In the step-variable context the text ends up as the body of a lambda inside an
            // array initializer of Func<MachiningStep, double?>, so an expression such as "step.X"
            // completes with step typed as MachiningStep.
            string fullText = topStaticPrefix + scriptText + ( IsStepVariableContext ? "\n),\n}" : "" );
            // Example: with a prefix of 120 characters and a cursor at 5 in the user's text,
            // Roslyn is queried at 125.
            int adjustedPos = topStaticPrefix.Length + position;

            // Per-request project: clone the persistent project, swap in our document.
            var solution = _workspace.CurrentSolution;
            var projectId = IsStepVariableContext ? _stepVariableProjectId : _projectId;
            // A new document id per request; because Solution is immutable and this solution is
            // never applied to the workspace, concurrent requests each see only their own
            // document.
            var docId = DocumentId.CreateNewId( projectId );
            solution = solution.AddDocument(
                docId,
                "Script.csx",
                SourceText.From( fullText ) );
            var doc = solution.GetDocument( docId );

            // Fast-exit: no completions when the script holds #r or #load directives.
            var root = await doc.GetSyntaxRootAsync( ct );
            // No completions are offered when the tree cannot be read or when any #r or #load
            // directive appears; the ContainsDirectives check skips the trivia walk for scripts
            // with no directives at all.
            if ( root == null ||
                 ( root.ContainsDirectives &&
                   root.DescendantTrivia().Any( trivia =>
                       trivia.IsKind( SyntaxKind.ReferenceDirectiveTrivia ) ||
                       trivia.IsKind( SyntaxKind.LoadDirectiveTrivia ) ) ) )
                return Array.Empty<CompletionItemDto>();

            var list = await _completionService.GetCompletionsAsync( doc , adjustedPos , cancellationToken: ct );
            if ( list == null || list.ItemsList.Count == 0 )
                return Array.Empty<CompletionItemDto>();

            // Items whose SortText begins with '~' are excluded; an item with no SortText is kept.
            var items = list.ItemsList.Where( item =>
                item.SortText == null || !item.SortText.StartsWith( '~' ) ).ToList();

            if ( items.Count == 0 )
                return Array.Empty<CompletionItemDto>();

            // First character of the identifier immediately before the cursor — used to
            // pre-filter the expensive GetDescriptionAsync calls by FilterText.
            string prefix = IdentifierFirstCharBefore( scriptText , position );

            // Fetch descriptions in parallel with the FilterText pre-check — most
            // items will fail the check and never hit Roslyn. Faulted/cancelled
            // tasks are caught per-item in GetDescriptionSafeAsync, so WhenAll
            // never throws on a single failure.
            var descriptionTasks = new Task<CompletionDescription>[items.Count];
            // Example: the cursor follows "Ma", so prefix is "M"; an item with FilterText "Max"
            // gets a real description task, while one with "abs" gets a completed null task. With
            // a null prefix every item is described.
            for ( int i = 0; i < items.Count; i++ )
            {
                if ( prefix != null &&
                     !( items[ i ].FilterText ?? items[ i ].DisplayText ?? ""
                         ).StartsWith( prefix , StringComparison.OrdinalIgnoreCase ) )
                {
                    descriptionTasks[ i ] = Task.FromResult<CompletionDescription>( null );
                }
                else
                {
                    descriptionTasks[ i ] = GetDescriptionSafeAsync( doc , items[ i ] , ct );
                }
            }
            // Descriptions come back in item order, so descriptions[i] always belongs to items[i].
            var descriptions = await Task.WhenAll( descriptionTasks );

            var dtos = new List<CompletionItemDto>( items.Count );
            for ( int i = 0; i < items.Count; i++ )
            {
                // Drop whatever's already done if the HTTP request was cancelled.
                if ( ct.IsCancellationRequested ) break;

                var item = items[ i ];
                var desc = descriptions[ i ];

                // Detail is the first line of the description, falling back to Roslyn's
                // InlineDescription when there is no description or its first line is blank.
                var descText = desc?.Text;
                string detail = ExtractFirstLine( descText );
                if ( detail == null && !string.IsNullOrEmpty( item.InlineDescription ) )
                    detail = item.InlineDescription;

                // Documentation holds the whole trimmed description, which repeats the detail line
                // at its start.
                string documentation = string.IsNullOrWhiteSpace( descText )
                    ? null
                    : descText.Trim();

                // Items without a fetched description pass empty tagged parts, which makes
                // BuildInsertText return the bare label.
                string insertText = BuildInsertText(
                    item.DisplayText,
                    item.Tags,
                    desc?.TaggedParts ?? ImmutableArray<TaggedText>.Empty );

                dtos.Add( new CompletionItemDto
                {
                    Label = item.DisplayText,
                    Detail = detail,
                    Documentation = documentation,
                    Kind = MapKind( item.Tags ),
                    InsertText = insertText,
                    SortText = item.SortText,
                    FilterText = item.FilterText,
                } );
            }

            return dtos;
        }

        /// <summary>
        /// When the completion item is a method, build TextMate-snippet insert text
        /// of the form "Name(${1:param1}, ${2:param2})". Returns the bare label for
        /// non-methods, and "Name()" for methods with no parameters.
        /// </summary>
        private static string BuildInsertText(
            string label,
            ImmutableArray<string> tags,
            ImmutableArray<TaggedText> taggedParts )
        {
            // Only items tagged Method or ExtensionMethod get a parameter snippet; every other
            // kind inserts its label unchanged.
            bool isMethod = false;
            foreach ( var t in tags )
                if ( t == "Method" || t == "ExtensionMethod" ) { isMethod = true; break; }
            if ( !isMethod ) return label;
            if ( taggedParts.IsDefaultOrEmpty ) return label;

            // Find the method name token.
            int nameIdx = -1;
            // The name is found as the first Method or ExtensionMethod part whose text equals the
            // label; if none matches, the label is returned.
            for ( int i = 0; i < taggedParts.Length; i++ )
            {
                var tp = taggedParts[ i ];
                if ( ( tp.Tag == "Method" || tp.Tag == "ExtensionMethod" ) &&
                     tp.Text == label )
                {
                    nameIdx = i;
                    break;
                }
            }
            if ( nameIdx < 0 ) return label;

            // The next "(" punctuation marks the start of the parameter list.
            int openIdx = -1;
            // A line break before any "(" means the first display line holds no parameter list, so
            // the label is returned.
            for ( int i = nameIdx + 1; i < taggedParts.Length; i++ )
            {
                var tp = taggedParts[ i ];
                if ( tp.Tag == "Punctuation" && tp.Text == "(" ) { openIdx = i; break; }
                if ( tp.Tag == "LineBreak" ) return label;
            }
            if ( openIdx < 0 ) return label;

            // Matching close paren — track paren depth.
            int closeIdx = -1;
            int depth = 0;
            // Scanning starts at the opening "(" so depth becomes 1 there, and only Punctuation
            // parts are counted; the first return to depth 0 marks the matching ")".
            for ( int i = openIdx; i < taggedParts.Length; i++ )
            {
                var tp = taggedParts[ i ];
                if ( tp.Tag != "Punctuation" ) continue;
                if ( tp.Text == "(" ) depth++;
                else if ( tp.Text == ")" )
                {
                    depth--;
                    if ( depth == 0 ) { closeIdx = i; break; }
                }
            }
            if ( closeIdx < 0 ) return label;

            var parameterNames = new List<string>();
            // Every Parameter-tagged part between the parentheses becomes a placeholder, in
            // display order.
            for ( int i = openIdx + 1; i < closeIdx; i++ )
            {
                if ( taggedParts[ i ].Tag == "Parameter" )
                    parameterNames.Add( taggedParts[ i ].Text );
            }

            // Example: parts "Max" "(" "int" "a" "," "int" "b" ")" yield "Max(${1:a}, ${2:b})"; a
            // method with empty parentheses yields "Max()".
            if ( parameterNames.Count == 0 )
                return label + "()";

            var sb = new StringBuilder();
            sb.Append( label ).Append( '(' );
            for ( int i = 0; i < parameterNames.Count; i++ )
            {
                if ( i > 0 ) sb.Append( ", " );
                sb.Append( "${" ).Append( i + 1 ).Append( ':' )
                    .Append( parameterNames[ i ] ).Append( '}' );
            }
            sb.Append( ')' );
            return sb.ToString();
        }

        /// <summary>
        /// Wraps one description request so a failure on one item yields null for that item instead
        /// of failing the whole batch.
        /// </summary>
        private async Task<CompletionDescription> GetDescriptionSafeAsync(
            Document doc , CompletionItem item , CancellationToken ct )
        {
            try
            {
                // OperationCanceledException is rethrown rather than caught, so cancellation still
                // ends the request through Task.WhenAll.
                return await _completionService.GetDescriptionAsync( doc , item , ct );
            }
            catch ( OperationCanceledException ) { throw; }
            catch ( Exception ex )
            {
                // Other failures are logged at debug level with the item's label and turned into a
                // null description.
                _logger?.LogDebug( ex , "GetDescriptionAsync failed for '{Label}': {Error}" ,
                    item.DisplayText , ex.Message );
                return null;
            }
        }

        /// <summary>
        /// Returns the first identifier character immediately before <paramref name="position"/>,
        /// or null if the previous char isn't part of an identifier (means there's no partial match to pre-filter on).
        /// </summary>
        private static string IdentifierFirstCharBefore( string text , int position )
        {
            // Walks back over letters, digits and underscores from the cursor. Example: text "x =
            // Ma" with position 6 stops at index 4 and returns "M".
            int start = position;
            while ( start > 0 && ( char.IsLetterOrDigit( text[ start - 1 ] ) || text[ start - 1 ]=='_' ) )
                start--;
            // The character before the cursor is not part of an identifier, or the cursor is at 0,
            // so there is nothing to filter on.
            if ( start >= position ) return null;
            return text.Substring( start , 1 );
        }

        /// <summary>
        /// Returns the first line of <paramref name="text"/>, trimmed, or null when it is empty.
        /// </summary>
        private static string ExtractFirstLine( string text )
        {
            if ( string.IsNullOrWhiteSpace( text ) )
                return null;

            // Example: "double Foo()\r\nReturns foo." gives "double Foo()"; the TrimEnd removes
            // the '\r' left by Windows line endings.
            int nl = text.IndexOf( '\n' );
            string line = nl < 0 ? text : text.Substring( 0 , nl );
            line = line.TrimEnd( '\r' ).Trim();
            return string.IsNullOrEmpty( line ) ? null : line;
        }

        /// <summary>
        /// Returns a metadata reference with XML documentation attached when an XML
        /// file sits next to the DLL. Otherwise returns the reference unchanged.
        /// </summary>
        private static MetadataReference WithXmlDocsIfAvailable(
            MetadataReference reference )
        {
            // Only file-backed portable executable references can take documentation; any other
            // reference, or one without a file path, passes through unchanged.
            var pe = reference as PortableExecutableReference;
            if ( pe == null ) return reference;

            string dllPath = pe.FilePath;
            if ( string.IsNullOrEmpty( dllPath ) ) return reference;

            // Example: "Lib.dll" is paired with "Lib.xml" in the same folder.
            string xmlPath = System.IO.Path.ChangeExtension( dllPath , ".xml" );
            if ( !System.IO.File.Exists( xmlPath ) ) return reference;

            // If re-creating the reference with the documentation provider throws, the original
            // reference is kept so initialization still succeeds.
            try
            {
                return MetadataReference.CreateFromFile(
                    dllPath ,
                    pe.Properties ,
                    XmlDocumentationProvider.CreateFromFile( xmlPath ) );
            }
            catch
            {
                return reference;
            }
        }

        private void EnsureInit()
        {
            // Fast path without the lock once the workspace has been published.
            if ( Volatile.Read( ref _workspace )!=null ) return;

            lock ( _initLock )
            {
                // Re-checked under the lock so threads that waited on it do not build a second
                // workspace.
                if ( _workspace!=null ) return;

                var opts = _local.ScriptOptions;

                var host = MefHostServices.Create( MefHostServices.DefaultAssemblies );
                var workspace = new AdhocWorkspace( host );

                // Script parsing allows top-level statements and expressions, which the wrapped
                // user text relies on.
                var parseOptions = CSharpParseOptions.Default
                    .WithKind( SourceCodeKind.Script )
                    .WithLanguageVersion( Microsoft.CodeAnalysis.CSharp.LanguageVersion.Latest );

                var compilationOptions = new CSharpCompilationOptions(
                    outputKind: OutputKind.DynamicallyLinkedLibrary,
                    sourceReferenceResolver: null,
                    xmlReferenceResolver: null,
                    strongNameProvider: null,
                    concurrentBuild: true,
                    usings: null,
                    assemblyIdentityComparer: null,
                    allowUnsafe: true,
                    metadataReferenceResolver: opts.MetadataResolver);

                // Both projects share this list, so each reference is resolved and documented
                // once.
                var resolvedRefs = ResolveReferences( opts )
                    .Select( WithXmlDocsIfAvailable )
                    .ToList();

                var projectId = ProjectId.CreateNewId();

                // The script project is a submission with SessionShell as host object, so
                // SessionShell's members are in scope for script text without qualification.
                var projectInfo = ProjectInfo.Create(
                    projectId,
                    VersionStamp.Create(),
                    "ScriptProject",
                    "ScriptAssembly",
                    LanguageNames.CSharp,
                    compilationOptions: compilationOptions,
                    parseOptions: parseOptions,
                    metadataReferences: resolvedRefs,
                    isSubmission: true,
                    hostObjectType: typeof( SessionShell ) );
                workspace.AddProject( projectInfo );

                var projectIdStepVariable = ProjectId.CreateNewId();

                var stepVariableProjectInfo = ProjectInfo.Create(
                    projectIdStepVariable,
                    VersionStamp.Create(),
                    "StepVariableProject",
                    "StepVariableAssembly",
                    LanguageNames.CSharp,
                    compilationOptions: compilationOptions,
                    parseOptions: parseOptions,
                    metadataReferences: resolvedRefs,
                    isSubmission: true,
                    hostObjectType: null );
                // The step-variable project has no host object, so only the lambda's step
                // parameter and imported names are in scope there.
                workspace.AddProject( stepVariableProjectInfo );

                // Build both compilations once up front.
                foreach ( var pid in new[] { projectInfo.Id, stepVariableProjectInfo.Id } )
                    workspace.CurrentSolution
                        .GetProject( pid )
                        .GetCompilationAsync().GetAwaiter().GetResult();
                
                // Acquire the CompletionService via a one-shot document on the project.
                var probeDoc = workspace.CurrentSolution
                    .GetProject( projectInfo.Id )
                    .AddDocument( "tmp.csx" , "" );
                // The probe document lives only in a derived solution and is never added to the
                // workspace; it is used just to obtain the C# completion service, and
                // initialization fails if none is registered.
                _completionService = CompletionService.GetService( probeDoc )
                    ?? throw new InvalidOperationException(
                        "C# CompletionService not registered; is Microsoft.CodeAnalysis.CSharp.Features referenced?" );

                _projectId = projectInfo.Id;
                _stepVariableProjectId = stepVariableProjectInfo.Id;

                // The aliases after the imports let scripts use MillingPhysicsBrief,
                // SeqPhysicsBrief and MillingInstance as names for the Hi types.
                _scriptPrefix = BuildImportPrefix( opts.Imports ) +
                    "using MillingPhysicsBrief = Hi.MillingForces.MillingForceBrief;\n" +
                    "using SeqPhysicsBrief = Hi.Physics.SeqPhysicsState;\n" +
                    "using MillingInstance = Hi.MachiningSteps.MachiningStep;\n";


                // Publish only after Roslyn is fully ready.
                Volatile.Write( ref _workspace , workspace );
                // Logs the reference and import counts once after publication, as a check on what
                // scripts can see.
                _logger.LogDebug(
                    "{Service} initialized with {Refs} references and {Imports} imports." ,
                    nameof(ScriptCompletionService) , resolvedRefs.Count , opts.Imports.Length );
            }
        }

        /// <summary>
        /// Lazily yields the core library first, then the options' references, expanding unresolved
        /// ones through the options' resolver.
        /// </summary>
        private static IEnumerable<MetadataReference> ResolveReferences( ScriptOptions opts )
        {
            // Seed the core library, then add the options' references,
            // resolving the unresolved ones through the options' resolver.
            string coreLib = typeof(object).Assembly.Location;
            // The core library is skipped when its assembly has no file location.
            if ( !string.IsNullOrEmpty( coreLib ) )
                yield return MetadataReference.CreateFromFile( coreLib );

            foreach ( var r in opts.MetadataReferences )
            {
                if ( r is UnresolvedMetadataReference unresolved )
                {
                    var resolved = opts.MetadataResolver?.ResolveReference(
                        unresolved.Reference,
                        baseFilePath: null,
                        properties: unresolved.Properties );
                    // An unresolved reference that the resolver cannot handle, or that has no
                    // resolver, is skipped rather than passed on.
                    if ( resolved.HasValue && !resolved.Value.IsDefault )
                    {
                        foreach ( var pe in resolved.Value )
                            yield return pe;
                        continue;
                    }
                    continue;
                }
                // Already resolved references are yielded as they are.
                yield return r;
            }
        }

        /// <summary>
        /// Builds a using / using-static prefix from the runtime imports list. Entries
        /// that resolve to a loaded type are emitted with `using static`, all others
        /// with a plain `using`.
        /// </summary>
        private static string BuildImportPrefix( ImmutableArray<string> imports )
        {
            // A default or empty imports array produces no prefix at all.
            if ( imports.IsDefaultOrEmpty ) return string.Empty;

            // Snapshot loaded assemblies once before the loop instead of per-import.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            var sb = new System.Text.StringBuilder();
            foreach ( var raw in imports )
            {
                // Blank entries are skipped.
                if ( string.IsNullOrWhiteSpace( raw ) ) continue;
                // Example: "System.Math" resolves to a loaded type and becomes "using static
                // System.Math;", while "System.Linq" becomes "using System.Linq;".
                if ( IsType( raw , assemblies ) )
                    sb.Append( "using static " ).Append( raw ).AppendLine( ";" );
                else
                    sb.Append( "using " ).Append( raw ).AppendLine( ";" );
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when any given assembly defines a type with exactly this full name; nested or
        /// generic names must use reflection's own format to match.
        /// </summary>
        private static bool IsType( string fullName , Assembly[] assemblies )
        {
            foreach ( var asm in assemblies )
            {
                try
                {
                    // Assemblies whose type lookup throws are ignored and the search moves on.
                    if ( asm.GetType( fullName , throwOnError: false ) != null )
                        return true;
                }
                catch { /* dynamic assemblies etc. */ }
            }
            return false;
        }

        /// <summary>
        /// Tags are scanned in order and the first recognized one decides the Monaco kind; items
        /// with no recognized tag become "text".
        /// </summary>
        private static string MapKind( ImmutableArray<string> tags )
        {
            foreach ( var t in tags )
            {
                switch ( t )
                {
                    case "Method":
                    case "ExtensionMethod":
                        return "method";
                    case "Property":
                        return "property";
                    case "Constant":
                    case "Field":
                    case "EnumMember":
                        return "constant";
                    case "Local":
                    case "Parameter":
                    case "RangeVariable":
                        return "variable";
                    case "Module":
                    case "Class":
                    case "Structure":
                        return "class";
                    case "Interface":
                        return "interface";
                    case "Enum":
                        return "enum";
                    case "Namespace":
                        return "namespace";
                    case "Keyword":
                        return "keyword";
                    // Delegates and events are reported as "method".
                    case "Delegate":
                    case "Event":
                        return "method";  // closest Monaco equivalent
                    default:
                        break;
                }
            }

            return "text";
        }

    }
}
