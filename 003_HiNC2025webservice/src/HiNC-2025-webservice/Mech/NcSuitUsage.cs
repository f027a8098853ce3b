using System;
using System.Linq;
using Hi.MachiningProcs;
using Hi.SessionCommands;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// Whether the project's start-up command tree references NC files of a given kind.
    /// </summary>
    internal static class NcSuitUsage
    {
        /// <summary>
        /// A null service or a service without a project counts as no reference.
        /// </summary>
        public static bool References(LocalProjectService service, NcKind kind)
        {
            var project = service?.MachiningProject;
            if (project == null) return false;
            // A CL milling device on the machine references Cl files on its own.
            if (kind == NcKind.Cl
                && service.MachiningEquipment?.MachiningChain is HiMachining.Milling.ClMillingDevice)
                return true;
            return Scan(project.PlayerCommand, kind);
        }

        /// <summary>
        /// Recurses through wrappers and lists. A null entry list counts as false.
        /// </summary>
        private static bool Scan(ISessionCommand? command, NcKind kind) =>
            command switch
            {
                null => false,
                EnablingWrapper w => Scan(w.Command, kind),
                ListCommand list => list.CommandEntryList?.Any(entry => Scan(entry, kind)) == true,
                ScriptCommand script => ScriptMentions(script.ScriptText, kind),
                // The file's own effective kind (stamped, else detected by path).
                NcFileCommand file => EffectiveKind(file) == kind,
                _ => false,
            };

        /// <summary>
        /// An explicit NcKind wins. Only Unspecified falls back to detection from the file path.
        /// </summary>
        private static NcKind EffectiveKind(NcFileCommand file) =>
            file.NcKind != NcKind.Unspecified ? file.NcKind : NcKindUtil.DetectByPath(file.NcFile);

        /// <summary>
        /// A script counts as a reference when its text names a call or kind that
        /// plays files of that kind.
        /// </summary>
        private static bool ScriptMentions(string? text, NcKind kind) =>
            !string.IsNullOrEmpty(text) && kind switch
            {
                NcKind.Cl => text.Contains("PlayClFile(") || text.Contains("RunClFile(")
                             || text.Contains("NcKind.Cl"),
                NcKind.Csv => text.Contains("PlayCsvFile(") || text.Contains("RunCsvFile(")
                             || text.Contains("NcKind.Csv"),
                _ => false,
            };
    }
}
