/*
 * Holds the table of path-field rules, keyed by command type and property name, together with the
 * record that describes one rule. Each entry uses only the checks its field needs: a start folder,
 * a suggestion source, a resource folder, an inactive test, a status function or a refusal
 * function. The functions come from the other part of this partial class, and lookups go through
 * Of. Entries that refuse an empty value build a fresh command and read that property, so the
 * refusal message quotes the command's own default.
 */
using System;
using System.Collections.Generic;
using Hi.Common.PathUtils;
using Hi.MachiningProcs;
using Hi.SessionCommands;

namespace SyleMex_webservice.Missions;

// The checks that hold ONLY some of a command's values are not attributes on the property:
// attributes cannot carry lambdas.
public static partial class MissionPathFieldRules
{
    /// <summary>
    /// Every member is optional, and null means the rule has no such check. Inactive returns a
    /// reason code while the field does not apply and null while it does. Status receives the
    /// command, the current value and the context, and returns null when there is nothing to show.
    /// Refusal sees only the value and returns null to accept it.
    /// </summary>
    public sealed record Rule(
        string StartFolder = null,
        string Choices = null,
        Func<ISessionCommand, string> Inactive = null,
        Func<ISessionCommand, string, MissionFieldContext, MissionPathFieldStatus> Status = null,
        Func<string, MissionFieldRefusal> Refusal = null,
        string ResourceFolder = null);

    /// <summary>
    /// Built once at type initialisation. Templates that hold this token cannot be checked for an
    /// existing file before the run, so the output status functions skip them.
    /// </summary>
    private static readonly IReadOnlyList<string> NcNameTemplateTokens =
        MissionCommandFields.TemplateTokens(new[] { "[NcName]" });

    /// <summary>
    /// The keys are exact pairs, so a subclass of a listed command finds no rule. These are index
    /// initialisers, so a repeated key would silently replace the earlier entry instead of
    /// throwing. The inactive tests cast the command to the keyed type and return "closeReview",
    /// "endRecording" or "noAction" for the one action under which the path is unused. The STL
    /// export passes no tokens, so any non-empty value is checked for an existing file. The Record
    /// Meshed Geom entry is the only one starting in the Cache folder.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name), Rule> Rules = new()
    {
        // --- 加工結果（製作履歴）フォルダー -------------------------------------------------
        [(typeof(ReviewNcResultCommand), nameof(ReviewNcResultCommand.RelResultDirectory))] = new(
            StartFolder: "Output/results",
            Choices: ChoicesNcResults,
            Inactive: static c => ((ReviewNcResultCommand)c).Action == ReviewNcResultActionEnum.Close ? "closeReview" : null,
            Status: ReviewStatus),

        [(typeof(RecordNcResultCommand), nameof(RecordNcResultCommand.RelDirectoryTemplate))] = new(
            StartFolder: "Output/results",
            Inactive: static c => ((RecordNcResultCommand)c).Action == RecordNcResultActionEnum.EndRecording ? "endRecording" : null,
            Status: RecordStatus,
            Refusal: RecordTemplateRefusal),

        // --- CSV（座標リスト・幾何IDマッピング） ---
        [(typeof(MapSeriesByCsvFileCommand), nameof(MapSeriesByCsvFileCommand.RelFile))] = new(
            Status: RequiredFile("notSetNothingMapped")),

        // --- 単体ポイントまわりCSV（ワークピース座標系ID計算）--------------------------------
        [(typeof(MapSingleByCsvFileCommand), nameof(MapSingleByCsvFileCommand.RelFile))] = new(
            Status: RequiredFile("notSetNothingMapped")),

        [(typeof(SetupAngleEstimationCommand), nameof(SetupAngleEstimationCommand.ShotRelFile))] = new(
            Status: RequiredFile("notSetNothingEstimated")),

        [(typeof(SetupAngleEstimationCommand), nameof(SetupAngleEstimationCommand.KnownParaRelFile))] = new(
            ResourceFolder: "CuttingParameter"),

        [(typeof(SetupAngleEstimationCommand), nameof(SetupAngleEstimationCommand.DstRelFile))] = new(
            StartFolder: OutputFolder),

        // --- 軸状態毎分割: per-series templates, Output-folder pool, empty-at-run rule ---
        [(typeof(WriteShotFilesCommand), nameof(WriteShotFilesCommand.RelFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new WriteShotFilesCommand().RelFileTemplate)),

        [(typeof(WriteStepFilesCommand), nameof(WriteStepFilesCommand.RelFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new WriteStepFilesCommand().RelFileTemplate)),

        [(typeof(OptimizeToFilesCommand), nameof(OptimizeToFilesCommand.RelFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new OptimizeToFilesCommand().RelFileTemplate)),

        [(typeof(NcFileCommand), nameof(NcFileCommand.NcFile))] = new(
            Status: RequiredFile("notSetNothingPlayed")),

        // --- 内部メッシュGeom: Record defaults to the Cache folder, Export to Output ---
        [(typeof(RecordMeshedGeomCommand), nameof(RecordMeshedGeomCommand.RelFile))] = new(
            StartFolder: CacheFolder,
            Inactive: static c => ((RecordMeshedGeomCommand)c).MainActionEnum == RecordMeshedGeomActionEnum.Nothing ? "noAction" : null,
            Status: MeshedGeomRecordStatus,
            Refusal: EmptyValueRefusal(new RecordMeshedGeomCommand().RelFile)),

        [(typeof(ExportMeshedGeomToStlCommand), nameof(ExportMeshedGeomToStlCommand.RelFile))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput([]),   // one fixed name, no name parts to wait for
            Refusal: EmptyValueRefusal(new ExportMeshedGeomToStlCommand().RelFile)),

        // --- After Operation ---
        [(typeof(PostExecutionCommand), nameof(PostExecutionCommand.StepFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new PostExecutionCommand().StepFileTemplate)),

        [(typeof(PostExecutionCommand), nameof(PostExecutionCommand.ShotFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new PostExecutionCommand().ShotFileTemplate)),

        [(typeof(PostExecutionCommand), nameof(PostExecutionCommand.OptimizationFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new PostExecutionCommand().OptimizationFileTemplate)),

        [(typeof(PostExecutionCommand), nameof(PostExecutionCommand.ClToNcFileTemplate))] = new(
            StartFolder: OutputFolder,
            Status: EmptyFailsAtRunElseOutput(NcNameTemplateTokens),
            Refusal: EmptyValueRefusal(new PostExecutionCommand().ClToNcFileTemplate)),
    };
}
