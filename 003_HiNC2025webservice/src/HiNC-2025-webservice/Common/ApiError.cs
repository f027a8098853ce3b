/*
 * Builds the anonymous-object bodies the service answers with when a request fails. Every factory
 * sets Success to false, pairs a readable ErrorMessage with an Error code spelled exactly as the
 * method's own name, and, where the failure names something, repeats the values involved under
 * Params so a client can branch on them without parsing the text. The methods keep no state and
 * share none, so they may be called in any order and from any thread. Most of them group around
 * editing mechanisms: owners and roles, error-term branches on the machine tool, and edits refused
 * while the player runs.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace SyleMex_webservice.Common {
    /// <summary>
    /// The failure bodies the service answers with: a Success flag, a message,
    /// a machine-readable Error code, and for some failures the parameters
    /// involved.
    /// </summary>
    public static class ApiError {

        /// <summary>
        /// No Params member: the body is fixed text, identical on every call.
        /// </summary>
        public static object NoProjectLoaded() =>
            new { Success = false, ErrorMessage = "No project loaded", Error = "NoProjectLoaded" };

        /// <summary>
        /// The id is typed object, so a number or a string both fit; it is formatted into the
        /// message and also kept as it is under Params, e.g. id 7 gives "Tool ID=7 not found" with
        /// Params { id = 7 }.
        /// </summary>
        public static object ToolNotFound(object id) =>
            new { Success = false, ErrorMessage = $"Tool ID={id} not found", Error = "ToolNotFound", Params = new { id } };

        /// <summary>
        /// Only expected reaches Params; subject shapes the text alone and defaults to "Command at
        /// path", so CommandTypeMismatch("X") reads "Command at path is not a X", with the article
        /// "a" fixed whatever expected is.
        /// </summary>
        public static object CommandTypeMismatch(string expected, string subject = "Command at path") =>
            new { Success = false, ErrorMessage = $"{subject} is not a {expected}",
                  Error   = "CommandTypeMismatch", Params = new { expected } };

        /// <summary>
        /// Fixed text, no Params; NoFixture below has the same shape for the fixture.
        /// </summary>
        public static object NoWorkpiece() =>
            new { Success = false, ErrorMessage = "No workpiece available", Error = "NoWorkpiece" };

        public static object NoFixture() =>
            new { Success = false, ErrorMessage = "No fixture available", Error = "NoFixture" };

        /// <summary>
        /// Its code differs from NoNcEnv's below, so a client can tell a missing configuration
        /// apart from a missing environment without reading the message.
        /// </summary>
        public static object NoNcEnvConfiguration() =>
            new { Success = false, ErrorMessage = "No NcEnv configuration found", Error = "NoNcEnvConfiguration" };

        public static object NoNcEnv() =>
            new { Success = false, ErrorMessage = "No NcEnv found", Error = "NoNcEnv" };

        /// <summary>
        /// The message ends with a period, and the single Params member takes the parameter's name,
        /// anchorId; BranchNotFound and AsmbNotFound below follow the same pattern.
        /// </summary>
        public static object AnchorNotFound(string anchorId) =>
            new { Success = false, ErrorMessage = $"Anchor {anchorId} not found.",
                  Error   = "AnchorNotFound", Params = new { anchorId } };

        public static object BranchNotFound(string branchId) =>
            new { Success = false, ErrorMessage = $"Branch {branchId} not found.",
                  Error   = "BranchNotFound", Params = new { branchId } };

        public static object AsmbNotFound(string asmbId) =>
            new { Success = false, ErrorMessage = $"Assembly {asmbId} not found.",
                  Error   = "AsmbNotFound", Params = new { asmbId } };
        /// <summary>
        /// The owner is quoted in the message, so an empty or odd owner string still shows plainly,
        /// e.g. owner "x" gives "Unknown owner 'x'.".
        /// </summary>
        public static object UnknownOwner(string owner) =>
            new { Success = false, ErrorMessage = $"Unknown owner '{owner}'.",
                  Error   = "UnknownOwner", Params = new { owner } };

        /// <summary>
        /// Unlike UnknownOwner, this owner is a known one and is named without quotes; the failure
        /// is that nothing is mounted for it.
        /// </summary>
        public static object MechanismNotFound(string owner) =>
            new { Success = false, ErrorMessage = $"No {owner} is mounted.",
                  Error   = "MechanismNotFound", Params = new { owner } };

        /// <summary>
        /// Params names the type "type", not "typeName": an anonymous member given as "type =
        /// typeName" takes the name written before the equals sign.
        /// </summary>
        public static object MechanismNotEditable(string owner, string typeName) =>
            new { Success = false,
                  ErrorMessage = $"The {owner} ({typeName}) has no editable topology or roles.",
                  Error   = "MechanismNotEditable", Params = new { owner, type = typeName } };

        public static object RoleNotFound(string owner, string role) =>
            new { Success = false, ErrorMessage = $"The {owner} has no role '{role}'.",
                  Error   = "RoleNotFound", Params = new { owner, role } };

        /// <summary>
        /// role is the role the request asked for, other the role the element already plays; both
        /// go to Params so a client can point at the conflicting binding.
        /// </summary>
        public static object RoleElementTaken(string role, string other) =>
            new { Success = false,
                  ErrorMessage = $"The element is already bound as {other}; it cannot also play {role}.",
                  Error   = "RoleElementTaken", Params = new { role, other } };

        /// <summary>
        /// expected and actual are inserted as given, e.g. role "A", expected "P", actual "Q" gives
        /// "A needs a P branch; the branch carries Q.".
        /// </summary>
        public static object AxisTransformerMismatch(string role, string expected, string actual) =>
            new { Success = false, ErrorMessage = $"{role} needs a {expected} branch; the branch carries {actual}.",
                  Error   = "AxisTransformerMismatch", Params = new { role, expected, actual } };

        /// <summary>
        /// The message is built by concatenation rather than interpolation; owner is inserted
        /// between the two fixed halves, and it is the only Params member.
        /// </summary>
        public static object ErrorTermOutsideMachine(string owner) =>
            new { Success = false, ErrorMessage = "Only the machine tool has error terms, on its axes and its spindle; the " + owner + " has none.",
                  Error   = "ErrorTermOutsideMachine", Params = new { owner } };

        /// <summary>
        /// Two interpolated strings are joined with + into a two-sentence message, each naming
        /// role, so role appears three times in the text and once in Params.
        /// </summary>
        public static object ErrorTermOnRole(string role) =>
            new { Success = false,
                  ErrorMessage = $"The branch plays {role}; a branch that plays a role cannot be an error term. "
                               + $"Add {role}'s error term instead: it goes on a branch of its own, just before {role}'s.",
                  Error   = "ErrorTermOnRole", Params = new { role } };

        /// <summary>
        /// actual names the transformer that was offered, e.g. actual "Q" gives "...static
        /// transformer only; Q is not one."
        /// </summary>
        public static object ErrorTermDynamic(string actual) =>
            new { Success = false, ErrorMessage = "An error term carries a static transformer only; " + actual + " is not one.",
                  Error   = "ErrorTermDynamic", Params = new { actual } };

        /// <summary>
        /// No Params: the refusal concerns where the branch lies, not a named value.
        /// </summary>
        public static object ErrorTermOnToolAxis() =>
            new { Success = false, ErrorMessage = "The branch lies between the spindle and the tool mount; an error term there would make the spindle read as off the tool axis. "
                               + "Add the spindle housing's error to the spindle: it goes before the spindle branch.",
                  Error   = "ErrorTermOnToolAxis" };

        /// <summary>
        /// No Params either; the message sends the client to add the error term on the axis or
        /// spindle.
        /// </summary>
        public static object ErrorTermNotOnRole() =>
            new { Success = false, ErrorMessage = "An error term stands just before an axis or the spindle, into an anchor of its own; this branch does not. "
                               + "Add the error term to the axis or the spindle instead.",
                  Error   = "ErrorTermNotOnRole" };

        public static object ErrorTermRoleNotAxis(string role) =>
            new { Success = false, ErrorMessage = role + " is no axis and no spindle; an error term belongs to an axis or the spindle.",
                  Error   = "ErrorTermRoleNotAxis", Params = new { role } };

        /// <summary>
        /// Differs from ErrorTermRoleNotAxis above: there the role is not an axis or spindle at
        /// all, here it is one but no branch plays it yet.
        /// </summary>
        public static object ErrorTermRoleUnbound(string role) =>
            new { Success = false, ErrorMessage = role + " is bound to no branch of the machine tool; bind it before adding its error term.",
                  Error   = "ErrorTermRoleUnbound", Params = new { role } };

        public static object ErrorTermRoleMarked(string role) =>
            new { Success = false,
                  ErrorMessage = $"The branch that plays {role} is marked as an error term itself; clear that mark before adding {role}'s error term.",
                  Error   = "ErrorTermRoleMarked", Params = new { role } };

        /// <summary>
        /// Only role goes to Params; the message offers the two ways on: edit the existing term's
        /// value, or remove it first.
        /// </summary>
        public static object ErrorTermExists(string role) =>
            new { Success = false, ErrorMessage = role + " has an error term already; edit its value, or remove it first.",
                  Error   = "ErrorTermExists", Params = new { role } };

        /// <summary>
        /// fletch and arrow are inserted inside brackets as the two ends of the existing branch,
        /// from fletch to arrow, and all three values go to Params.
        /// </summary>
        public static object ErrorTermBypass(string role, string fletch, string arrow) =>
            new { Success = false, ErrorMessage = $"A branch from [{fletch}] to [{arrow}] exists already, beside {role}'s error term; {role}'s branch cannot go back there while it stands.",
                  Error   = "ErrorTermBypass", Params = new { role, fletch, arrow } };

        public static object ErrorTermAbsent(string role) =>
            new { Success = false, ErrorMessage = role + " has no error term to remove: no marked branch stands just before its branch, into an anchor of its own.",
                  Error   = "ErrorTermAbsent", Params = new { role } };

        /// <summary>
        /// The converse of ErrorTermOnRole: here an error-term branch is asked to play a role, and
        /// the client must clear the mark first.
        /// </summary>
        public static object RoleOnErrorTerm(string role) =>
            new { Success = false, ErrorMessage = "The branch is an error term; it cannot play " + role + ". Clear its error-term mark first.", Error   = "RoleOnErrorTerm", Params = new { role } };

        /// <summary>
        /// branch is inserted inside brackets, e.g. branch "B" gives "...carried by the branch [B]
        /// already...".
        /// </summary>
        public static object TransformerInUse(string branch) =>
            new { Success = false, ErrorMessage = "The transformer is carried by the branch [" + branch + "] already; a transformer goes on one branch only.",
                  Error = "TransformerInUse", Params = new { branch } };

        /// <summary>
        /// As in MechanismNotEditable, the type name is published under Params as "type".
        /// </summary>
        public static object SolidsNotAllowed(string typeName) =>
            new { Success = false, ErrorMessage = $"A {typeName} hangs no solids on its anchors.",
                  Error   = "SolidsNotAllowed", Params = new { type = typeName } };

        /// <summary>
        /// Fixed text naming TableToComp as the one editable transformer; no Params.
        /// </summary>
        public static object AttachmentFixed() =>
            new { Success = false, ErrorMessage = "Only the worktable attachment carries an editable transformer (TableToComp).",
                  Error   = "AttachmentFixed" };

        public static object GeomAnchorKeepsItsSolid() =>
            new { Success = false,
                  ErrorMessage = "The fixture's geometry anchor keeps its solid; set its geometry to None instead.",
                  Error   = "GeomAnchorKeepsItsSolid" };

        /// <summary>
        /// Like ToolNotFound, id is typed object and repeated under Params, but this message reads
        /// "Tool 7 has no MillingCutter" without "ID=".
        /// </summary>
        public static object ToolHasNoMillingCutter(object id) =>
            new { Success = false, ErrorMessage = $"Tool {id} has no MillingCutter",
                  Error   = "ToolHasNoMillingCutter", Params = new { id } };

        /// <summary>
        /// The same running-or-paused condition as SolidEditRefusedWhileRunning below; the two
        /// distinct codes tell a client which kind of edit was refused.
        /// </summary>
        public static object ToolEditRefusedWhileRunning() =>
            new { Success = false, ErrorMessage = "The player is running or paused; stop or reset it before editing the tool house.",
                  Error   = "ToolEditRefusedWhileRunning" };

        public static object SolidEditRefusedWhileRunning() =>
            new { Success = false, ErrorMessage = "The player is running or paused; stop or reset it before editing the machine tool's or the fixture's solids.",
                  Error   = "SolidEditRefusedWhileRunning" };

        /// <summary>
        /// A writing request whose stated project directory is not the folder
        /// the Project root names: nothing was done.
        /// </summary>
        public static object ProjectDirectoryMoved(string stated, string current) =>
            new { Success = false,
                  ErrorMessage = current == null
                               ? "No project is open, so the Project root names no folder, not \"" + stated
                                 + "\" as the request states (ifProjectDirectory): nothing was done."
                               : $"The Project root names the folder \"{current}\", not \"{stated}\" as the request " +
                                 "states (ifProjectDirectory; compared letter for letter, in the spelling GET " +
                                 "api/Project/status gives): nothing was done.",
                  Error = "ProjectDirectoryMoved",
                  Params = new { stated, current } };

        /// <summary>
        /// A writing request meant for a project generation the service has
        /// since moved past: nothing was done.
        /// </summary>
        public static object ProjectGenerationMoved(long stated, long current) =>
            new { Success = false,
                  ErrorMessage = $"The service is at project generation {current}, not {stated} as the request " +
                                 "states (If-Project-Generation): a project was made, loaded, reloaded or closed " +
                                 "since, or the service was restarted, and nothing was done. GET api/Project/status " +
                                 "gives the generation now.",
                  Error = "ProjectGenerationMoved",
                  Params = new { stated, current } };

        /// <summary>
        /// A writing request that arrived while the service was changing the
        /// project: nothing was done.
        /// </summary>
        public static object ProjectChangeInFlight(long stated) =>
            new { Success = false,
                  ErrorMessage = "The project is being changed and the change has not finished: nothing " +
                                 "was done. Try again once it has.",
                  Error = "ProjectChangeInFlight",
                  Params = new { stated } };
    }
}
