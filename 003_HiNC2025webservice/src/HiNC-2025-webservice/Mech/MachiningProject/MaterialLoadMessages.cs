/*
 * Runs the thermal-constant checks on a material, and the wear-curve check for cutter materials
 * when wear-curve roles are given, logs each newly added message as a warning and returns the
 * collector's messages as shell DTOs. The shorter overload starts a fresh collector, while the
 * longer one appends to the caller's.
 */
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.Physics;
using SyleMex_webservice.Execution;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// Warning logging and response messages for the on-load thermal-condition checks.
    /// </summary>
    public static class MaterialLoadMessages
    {
        public static List<ShellMessageDto> OfThermalChecks(
            IStructureMaterial material, string? roles, string? wearCurveRoles, string detail, ILogger? logger)
            => OfThermalChecks(material, roles, wearCurveRoles, detail, logger, new MessageCollector());

        public static List<ShellMessageDto> OfThermalChecks(
            IStructureMaterial material, string? roles, string? wearCurveRoles, string detail, ILogger? logger,
            MessageCollector collector)
        {
            // If the collector already holds 2 messages and the checks add 3, only indices 2 to 4
            // are logged, while the DTO list is made from the whole collector.
            int mark = collector.Messages.Count;
            MaterialThermalConstantCheck.ReportThermalConstantIssues(material, roles, collector, detail);
            // The wear-curve check runs only for CutterMaterial with non-empty wear-curve roles; a
            // null logger skips logging but still returns messages.
            if (material is CutterMaterial cutter && !string.IsNullOrEmpty(wearCurveRoles))
                MaterialThermalConstantCheck.ReportWearCurvesNotGiven(cutter, wearCurveRoles, collector, detail);
            // Log only what these checks appended.
            for (int i = mark; i < collector.Messages.Count; i++)
            {
                var message = collector.Messages[i];
                logger?.LogWarning("{Id} ({Detail}): {Message}", message.GetId(), detail, message.GetNotification());
            }
            return SessionSinkDtoMapper.ToShellDtos(collector);
        }
    }
}
