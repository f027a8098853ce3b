using System.Globalization;
using Hi.Common;
using Hi.MachiningProcs;
using Hi.MachiningSteps;

namespace SyleMex_webservice.Execution;

/// <summary>
/// Explanation notes for a step color tree's view of the current play. They cover what the leaves'
/// labels leave unsaid: collision detection that was off or answered no result, steps from a CSV
/// program without rapids, physics that was off, the spindle capability read against or missing,
/// and tools whose stress ratio was never evaluated. Each note carries a code, its words, and
/// arguments that hold the ids of the leaves it speaks of.
/// </summary>
internal static class BuiltInTreeNotes
{
    // The most ranges a note lists in full; the rest are summarized by how many there are, so a play
    // that switched detection off many times does not blow up the reply.
    internal const int MaxListedRanges = 8;

    internal const string CodeCollisionDetectionOff = "CollisionDetectionOff";
    internal const string CodeCollisionDetectionUnlicensed = "CollisionDetectionUnlicensed";
    internal const string CodeNoRapidSemantics = "NoRapidSemantics";
    internal const string CodePhysicsOff = "PhysicsOff";
    internal const string CodeSpindleCapability = "SpindleCapability";
    internal const string CodeStressRatioNotEvaluated = "StressRatioNotEvaluated";
    internal const string CodeRecordedPlay = "RecordedPlay";
    internal const string CodeRecordedPlayLoadWithoutSpindle = "RecordedPlayLoadWithoutSpindle";
    internal const string CodeSpecializedTree = "SpecializedTree";
    internal const string CodeRecordedPlayLoad = "RecordedPlayLoad";

    // The scopes the serializations carry, in step ordinals: every step since the last collision
    // reset, or the listed ranges, or "often" when detection was switched too often to list.
    private const string ScopeAll = "all";
    private const string ScopePart = "part";
    private const string ScopeOften = "often";

    // Where the spindle capability behind a note came from, or why none holds a value.
    private const string SourceFile = "file";
    private const string SourceEmbedded = "embedded";
    private const string SourceNone = "none";
    private const string SourceNoContinuousCondition = "noContinuousCondition";
    private const string SourceCacheNotBuilt = "cacheNotBuilt";

    // The number of switches past which the recorded ranges are no longer listed.
    private const int TruncationThreshold = 4096;

    /// <summary>
    /// The plain view of the run's step-key absence: why the spindle quantities are missing, the
    /// capability file's name, the fault, and the missing keys.
    /// </summary>
    internal static object AbsentKeysView(StepKeyAbsence absence)
    {
        // A null absence and an empty absence both give null, so the reply carries no view rather
        // than an empty one.
        return absence == null || absence.IsEmpty
            ? null
            : new
            {
                reason = absence.SpindleCapability switch
                {
                    SpindleCapabilityAbsence.Unreadable => "fileUnreadable",
                    SpindleCapabilityAbsence.Incomplete => SourceNoContinuousCondition,
                    SpindleCapabilityAbsence.ContourWithoutPoints => SourceCacheNotBuilt,
                    _ => "notSet",
                },
                spindleCapabilityFile = FileNameOf(absence.SpindleCapabilityFile),
                fault = absence.Fault,
                keys = absence.Keys.Order(StringComparer.Ordinal).ToArray(),
            };
    }

    private static string FileNameOf(string file)
    {
        // Null or empty gives null, so the serialized note leaves the file out rather than
        // carrying an empty name. Only the file's name is kept, never its directory.
        return string.IsNullOrEmpty(file)
            ? null
            : ResourceDefaultMarker.StripFileName(Path.GetFileName(file));
    }

    /// <summary>
    /// Both an unreadable file and no setting map to "none". The words tell them apart later by
    /// whether a file name is present.
    /// </summary>
    private static string SourceOf(StepKeyAbsence absence) => absence.SpindleCapability switch
    {
        SpindleCapabilityAbsence.Incomplete => SourceNoContinuousCondition,
        SpindleCapabilityAbsence.ContourWithoutPoints => SourceCacheNotBuilt,
        _ => SourceNone,
    };

    /// <summary>The unevaluated note for a play with the spindle quantities missing.</summary>
    private static object AbsenceNote(LocalProjectService svc, StepKeyAbsence absence)
    {
        string source = SourceOf(absence);
        string file = FileNameOf(absence.SpindleCapabilityFile);

        // The capability's name: it is what is unevaluated, so the note can say which one when
        // its curve exists but holds no continuous condition.
        string name = absence.SpindleCapability is SpindleCapabilityAbsence.Incomplete or SpindleCapabilityAbsence.ContourWithoutPoints
            ? svc.MachiningEquipment?.SpindleCapability?.Name
            : null;
        return Note(CodeSpindleCapability, AbsenceMessage(source, name, file),
            new
            {
                source,
                name,
                file,
                fault = absence.Fault,
                quantities = absence.Keys.Order(StringComparer.Ordinal).ToArray(),
                leafIds = new
                {
                    loadNotEvaluated = 8,
                },
            });
    }

    /// <summary>The note's words: where the capability came from (or why it did not), and the caveat.</summary>
    private static string AbsenceMessage(string source, string name, string file)
    {
        string message = source switch
        {
            SourceNoContinuousCondition => $"The spindle capability {name} has no continuous torque or power contour, so the spindle's limits and temperature are not evaluated in this play",

            SourceCacheNotBuilt => $"The spindle capability {name} gives no torque or power limit at any speed (a contour without points), so the spindle's limits and temperature are not evaluated in this play",

            _ => file is not null
                ? $"The spindle capability file {file} could not be read, so the spindle's quantities are not evaluated in this play"
                : "No spindle capability is set, so the spindle's quantities are not evaluated in this play",
        };

        // Every absence message ends with the same caveat, so its words and the tree's placement
        // of cuts stay consistent in each case.
        return message + ": the spindle leaves are left out of this tree, those quantities out of the lists, and Load not evaluated takes a cut only when its stress ratio has no value.";
    }

    /// <summary>
    /// The notes for a specialized tree whose condition holds a range read against missing keys: one
    /// note naming what the specialization omitted, lost, or read as no value, so a leaf's placement
    /// is explained the same way a built-in tree's notes explain theirs. Empty otherwise.
    /// </summary>
    private static object[] SpecializedTreeNotes(
        LocalProjectService svc,
        string treeKey,
        StepKeyAbsence absence)
    {
        object[] View(IReadOnlyList<CompiledStepColorTree.SpecializedNode> nodes)
        {
            return nodes.Select(n => (object)new
            {
                id = n.Id,
                name = string.IsNullOrEmpty(n.Name) ? null : n.Name,
                leaf = n.IsLeaf,
                holdsAlways = n.HoldsAlways,
            }).ToArray();
        }

        string Names(IReadOnlyList<CompiledStepColorTree.SpecializedNode> nodes)
        {
            // A node with no name is listed by its id in invariant culture, so every node in the
            // lists can be identified.
            return string.Join(", ", nodes.Select(n =>
                string.IsNullOrEmpty(n.Name) ? n.Id.ToString(CultureInfo.InvariantCulture) : n.Name));
        }

        // Three cases give no note: the run is missing no keys, the tree key is not found, or the
        // tree's specialization changed nothing. In all three the tree reads as authored.
        if (absence.IsEmpty ||
            !svc.TryGetStepColorTree(treeKey, out CompiledStepColorTree tree) ||
            tree.Specialization.IsEmpty)
        {
            return Array.Empty<object>();
        }

        CompiledStepColorTree.StepColorTreeSpecialization spec = tree.Specialization;
        string source = SourceOf(absence);
        string file = FileNameOf(absence.SpindleCapabilityFile);
        string name = absence.SpindleCapability is SpindleCapabilityAbsence.Incomplete or SpindleCapabilityAbsence.ContourWithoutPoints
            ? svc.MachiningEquipment?.SpindleCapability?.Name
            : null;
        string cause = source switch
        {
            SourceNoContinuousCondition => $"The spindle capability {name} has no continuous torque or power contour, so this tree is read without the spindle quantities read against its limits, which have no value in this play.",
            SourceCacheNotBuilt => $"The spindle capability {name} gives no torque or power limit at any speed, so this tree is read without the spindle quantities read against its limits, which have no value in this play.",
            _ => file is not null
                ? $"The spindle capability file {file} could not be read, so this tree is read without the spindle's quantities, which have no value in this play."
                : "No spindle capability is set, so this tree is read without the spindle's quantities, which have no value in this play.",
        };

        // The cause always comes first. Each of the three lists is added only when non-empty, so
        // the sentence names only what the specialization actually did.
        List<string> parts =
        [
            cause,
        ];

        if (spec.Omitted.Count > 0)
        {
            parts.Add($"Left out: {Names(spec.Omitted)}.");
        }

        if (spec.Narrowed.Count > 0)
        {
            parts.Add($"Conditions without their terms on those quantities: {Names(spec.Narrowed)}.");
        }

        if (spec.Valueless.Count > 0)
        {
            parts.Add($"No value shown: {Names(spec.Valueless)}.");
        }

        return
        [
            Note(
                CodeSpecializedTree,
                string.Join(" ", parts),
                new
                {
                    source,
                    name,
                    file,
                    fault = absence.Fault,
                    omitted = View(spec.Omitted),
                    narrowed = View(spec.Narrowed),
                    valueless = View(spec.Valueless),
                }),
        ];
    }

    /// <summary>
    /// The explanation notes for a view of the current play: the built-in color tree's, or the tree's
    /// specialization of the key absence for any other tree.
    /// </summary>
    internal static object[] Of(LocalProjectService svc, string treeKey)
    {
        // Without a service there is neither a play nor a tree to explain.
        if (svc is null)
        {
            return Array.Empty<object>();
        }

        StepKeyAbsence absence = svc.StepKeyAbsence;
        // Any tree that is not built in is explained only through its specialization, never
        // through the built-in range notes.
        if (!svc.IsBuiltInStepColorTreeKey(treeKey))
        {
            return SpecializedTreeNotes(svc, treeKey, absence);
        }

        // The key is compared ordinally, so only the exact spelling "MachiningState" gets the
        // load, spindle and stress notes; any other built-in tree stops after the collision and
        // CSV notes.
        bool machiningState = string.Equals(treeKey, "MachiningState", StringComparison.Ordinal);
        bool absenceNote = machiningState && !absence.IsEmpty;
        object absenceNoteValue = absenceNote ? AbsenceNote(svc, absence) : null;
        PlayedUnderFacts facts = svc.ReadPlayedUnder();
        // With no play under review there are no ranges to report, so the current run's absence
        // note is the only thing that can be said. It appears only for MachiningState.
        if (facts.StepCount == 0)
        {
            // No play under review: the current run's absent keys are explained on their own.
            return absenceNote
                ? new[] { absenceNoteValue }
                : Array.Empty<object>();
        }

        // A recorded play on MachiningState with the spindle quantities missing gets two notes:
        // the recording's caveat first, then the absence note. The longer recorded-load note is
        // not used here, because its spindle overload leaves are left out of this tree.
        if (facts.UnderReview && machiningState && absenceNote)
        {
            // Both caveats at once: what the recording holds is explained, then the spindle's absence.
            return new[]
            {
                Note(
                    CodeRecordedPlayLoadWithoutSpindle,
                    "A recorded play is under review: whether collision detection was on is not recorded, and no rapid cut is judged (a rapid that touched is sorted as a cut by the load the recording holds); Stress overload, High breakage probability and Thermal stress overload read the recorded stress ratio and thermal stress ratio themselves and are judged.",
                    new
                    {
                        leafIds = new
                        {
                            stressOverload = 4,
                            highBreakageProbability = 16,
                            thermalStressOverload = 15,
                        },
                    }),
                absenceNoteValue,
            };
        }

        // A recorded play returns here, before any range note. Its collision, CSV and physics
        // switches are not reported, because the recording does not carry them.
        if (facts.UnderReview)
        {
            return machiningState
                ? new[]
                {
                    Note(
                        CodeRecordedPlayLoad,
                        "A recorded play is under review: whether collision detection was on is not recorded, no rapid cut is judged (a rapid that touched is sorted as a cut by the load the recording holds), and the recording's spindle torque overload, spindle power overload and stress overload runs are not folded, so its spindle torque and spindle power overload step ordinals read 0, as its overload revolutions do: Spindle torque sustained overload and Spindle power sustained overload are never judged, and their steps fall into Spindle torque overload, or into Spindle power overload where the spindle torque ratio is not above 100% (both leaves compare the recorded cut with the spindle capability loaded now); Stress overload, High breakage probability and Thermal stress overload read the recorded stress ratio and thermal stress ratio themselves and are judged.",
                        new
                        {
                            leafIds = new
                            {
                                spindleTorqueOverload = 5,
                                spindleTorqueSustainedOverload = 13,
                                spindlePowerOverload = 6,
                                spindlePowerSustainedOverload = 14,
                                stressOverload = 4,
                                highBreakageProbability = 16,
                                thermalStressOverload = 15,
                            },
                        }),
                }
                : new[]
                {
                    Note(
                        CodeRecordedPlay,
                        "A recorded play is under review: whether collision detection was on is not recorded, and no rapid cut is judged, so a rapid that touched falls into Cutting (load not evaluated).",
                        new
                        {
                            leafIds = new
                            {
                                cutting = 8,
                            },
                        }),
                };
        }

        PlayedUnderRanges ranges = facts.Ranges;
        // Six is the most notes this path adds: collision off, collision refused, CSV, physics
        // off, spindle, and stress ratio.
        List<object> notes = new(6);
        ScopedRanges offScopes = Scoped(ranges.CollisionDetectionOff, ranges.CollisionDetectionTruncated, ranges.AnyCollisionDetectionOff, facts.StepCount);
        if (offScopes is not null)
        {
            notes.Add(Note(CodeCollisionDetectionOff, CollisionMessage(offScopes), ScopedArgs(offScopes, new { collision = 1 })));
        }

        ScopedRanges refusedScopes = Scoped(
            ranges.CollisionDetectionRefused,
            ranges.CollisionDetectionRefusedTruncated,
            ranges.AnyCollisionDetectionRefused,
            facts.StepCount);
        if (refusedScopes is not null)
        {
            notes.Add(
                Note(
                    CodeCollisionDetectionUnlicensed,
                    UnlicensedMessage(refusedScopes),
                    ScopedArgs(refusedScopes, new { collision = 1 })));
        }

        ScopedRanges csvScopes = Scoped(ranges.CsvProgram, ranges.CsvProgramTruncated, ranges.AnyCsvProgram, facts.StepCount);
        if (csvScopes is not null)
        {
            notes.Add(Note(CodeNoRapidSemantics, CsvMessage(csvScopes), ScopedArgs(csvScopes, new { rapid = 11, rapidCut = 2, airCut = 10 })));
        }

        // Trees other than MachiningState have no load leaves, so the physics, spindle and stress
        // notes apply only to MachiningState.
        if (!machiningState)
        {
            return notes.ToArray();
        }

        // The leaf that takes a cut whose load is not evaluated.
        var loadNotEvaluated = new { loadNotEvaluated = 8 };

        ScopedRanges physicsOffScopes = Scoped(ranges.PhysicsOff, ranges.PhysicsOffTruncated, ranges.AnyPhysicsOff, facts.StepCount);
        if (physicsOffScopes is not null)
        {
            notes.Add(Note(CodePhysicsOff, PhysicsOffMessage(physicsOffScopes), ScopedArgs(physicsOffScopes, loadNotEvaluated)));
        }

        // The spindle explanation comes before the stress ratio's.
        if (absenceNote)
        {
            notes.Add(absenceNoteValue);
        }
        else if (ranges.AnyPhysicsOn && facts.AnyPhysicsResult)
        {
            // The capability in hand names the file it was read from, or is embedded in the project.
            string source = !facts.HasSpindleCapability
                ? SourceNone
                : facts.SpindleCapabilityFileName is not null
                    ? SourceFile
                    : SourceEmbedded;
            string file = facts.SpindleCapabilityFileName is null ? null : ResourceDefaultMarker.StripFileName(facts.SpindleCapabilityFileName);
            notes.Add(Note(CodeSpindleCapability, SpindleCapabilityMessage(source, facts.SpindleCapabilityName, file), new
            {
                source,
                name = facts.HasSpindleCapability ? facts.SpindleCapabilityName : null,
                file,
                leafIds = loadNotEvaluated,
            }));
        }

        // Cuts with no stress ratio the recorded physics could not evaluate of their own (the
        // cutter is not a milling cutter, its beam material is not set or has no known strength,
        // or no beam section lies outside the tip zone), so the Physics switch could not judge
        // Stress overload or High breakage probability for them. Spindle leaves hold such cuts too
        // while the spindle capability decodes, and still sort them; told apart here.
        IReadOnlyList<int> tools = facts.ToolsWhoseStressRatioWasNeverEvaluated;
        // A null list and an empty list both mean no note.
        if (tools is not null && tools.Count > 0)
        {
            notes.Add(Note(
                CodeStressRatioNotEvaluated,
                StressRatioMessage(tools, !absenceNote),
                new
                {
                    toolIndexes = tools.ToArray(),
                    evaluatedWithoutSpindle = absenceNote,
                    leafIds = loadNotEvaluated,
                }));
        }

        return notes.ToArray();
    }

    // The wire shape of a note: its code, its words, and its arguments.
    private static object Note(string code, string message, object args) =>
        new
        {
            code,
            message,
            args,
        };

    /// <summary>
    /// countCap tells the client the switch limit behind an "often" scope. It is sent with every
    /// scope so the shape stays the same.
    /// </summary>
    private static object ScopedArgs(ScopedRanges s, object leafIds)
    {
        return new
        {
            scope = s.Scope,
            listed = s.Listed,
            more = s.More,
            countCap = TruncationThreshold,
            leafIds,
        };
    }

    /// <summary>
    /// Folds a step-ordinal range set into a scope for its note: all steps, the listed ranges (with
    /// their text), or "often" when the count was capped.
    /// </summary>
    private static ScopedRanges Scoped(IReadOnlyList<(int From, int To)> ranges, bool truncated, bool any, int stepCount)
    {
        // The "often" test comes before the empty check on purpose: once the switch count was
        // capped, the recorded ranges are incomplete and cannot be listed, even when some were
        // kept. A capped set with no step in the state falls through and yields no note.
        if (truncated && any)
        {
            // "often" and "all" carry no listed ranges, a zero count and empty text. Their
            // messages never read Text.
            return new ScopedRanges(ScopeOften, Array.Empty<object>(), 0, "");
        }

        if (ranges is null || ranges.Count == 0)
        {
            return null;
        }

        // A single range reaching from step 0 (or before) to the last step covers the whole play.
        // For example, with stepCount 10, the range (0, 9) reads as "all" instead of "steps 0–9".
        if (ranges.Count == 1 && ranges[0].From <= 0 && ranges[0].To >= stepCount - 1)
        {
            return new ScopedRanges(ScopeAll, Array.Empty<object>(), 0, "");
        }

        (int From, int To)[] listed = ranges.Take(MaxListedRanges).ToArray();
        // For example, 11 ranges list the first 8 and give more = 3, so the text ends with " and 3
        // more". Fewer than 9 ranges give more = 0 and no suffix.
        int more = Math.Max(0, ranges.Count - listed.Length);
        // A one-step range prints as a single ordinal, otherwise as "from–to" with an en dash.
        // Invariant culture keeps the digits the same whatever the server's locale.
        string text = string.Join(", ", listed.Select(r =>
            r.From == r.To ? r.From.ToString(CultureInfo.InvariantCulture) : $"{r.From.ToString(CultureInfo.InvariantCulture)}–{r.To.ToString(CultureInfo.InvariantCulture)}"));
        if (more > 0)
        {
            text += $" and {more} more";
        }

        // Listed holds at most MaxListedRanges entries. More counts the ranges dropped from both
        // the list and the text.
        return new ScopedRanges(
            ScopePart,
            listed.Select(r => (object)new
            {
                from = r.From,
                to = r.To,
            }).ToArray(),
            more,
            text);
    }

    private static string CollisionMessage(ScopedRanges s)
    {
        return s.Scope switch
        {
            ScopeAll => $"Collision detection was off for every step since the last reset: {"Collision"} stays empty whether or not anything collided.",
            ScopeOften => $"Collision detection was switched more than {TruncationThreshold} times since the last reset and was off for part of the steps: there {"Collision"} stays empty whether or not anything collided.",
            _ => $"Collision detection was off for steps {s.Text} since the last reset: there {"Collision"} stays empty whether or not anything collided.",
        };
    }

    private static string UnlicensedMessage(ScopedRanges s)
    {
        return s.Scope switch
        {
            ScopeAll => $"Collision detection was on without a collision licence (or with no machining chain to detect against) for every step since the last reset: nothing was detected, and {"Collision"} stays empty whether or not anything collided.",

            ScopeOften => $"Collision detection changed more than {TruncationThreshold} times since the last reset between answering and answering no result (no collision licence, or no machining chain to detect against) and answered no result for part of the steps: there nothing was detected, and {"Collision"} stays empty whether or not anything collided.",

            _ => $"Collision detection was on without a collision licence (or with no machining chain to detect against) for steps {s.Text} since the last reset: there nothing was detected, and {"Collision"} stays empty whether or not anything collided.",
        };
    }

    private static string CsvMessage(ScopedRanges s)
    {
        return s.Scope switch
        {
            ScopeAll => $"Every step since the last reset came from a CSV program, which has no rapid: no step falls into {"Rapid"} or {"Rapid cut"}, and a move that did not touch falls into {"Air cut"}.",

            ScopeOften => $"The program kind changed more than {TruncationThreshold} times since the last reset and part of the steps came from a CSV program, which has no rapid: none of those falls into {"Rapid"} or {"Rapid cut"}, and a move among them that did not touch falls into {"Air cut"}.",

            _ => $"Steps {s.Text} since the last reset came from a CSV program, which has no rapid: none of them falls into {"Rapid"} or {"Rapid cut"}, and a move among them that did not touch falls into {"Air cut"}.",
        };
    }

    private static string PhysicsOffMessage(ScopedRanges s)
    {
        return s.Scope switch
        {
            ScopeAll => $"The physics was off for every step since the last reset: no load is judged, and every cut falls into {"Load not evaluated"}.",
            ScopeOften => $"The physics was switched more than {TruncationThreshold} times since the last reset and was off for part of the steps: there no load is judged, and a cut falls into {"Load not evaluated"}.",
            _ => $"The physics was off for steps {s.Text} since the last reset: there no load is judged, and a cut falls into {"Load not evaluated"}.",
        };
    }

    /// <summary>
    /// The note's words for the capability behind the spindle ratios: read from a file, embedded in
    /// the project, or, when none is set, the absence's own words.
    /// </summary>
    private static string SpindleCapabilityMessage(string source, string name, string file)
    {
        // When no capability is in hand, this reuses the absence wording with no name, so a
        // missing capability reads the same on both paths.
        return source switch
        {
            SourceNone => AbsenceMessage(SourceNone, null, file),
            SourceFile => $"The spindle ratios and the spindle temperature are read against the spindle capability {name} (from the file {file}): check it against the real machine's curves.",
            _ => $"The spindle ratios and the spindle temperature are read against the spindle capability {name} (embedded in the project): check it against the real machine's curves.",
        };
    }

    /// <summary>
    /// The note's words for recorded cuts whose stress ratio the physics could not evaluate of their
    /// own (the cutter is not a milling cutter, its beam material is not set or has no known
    /// strength, or no beam section lies outside the tip zone): which tools, and why the spindle
    /// leaves precede Load not evaluated for those cuts when a spindle capability decodes.
    /// </summary>
    private static string StressRatioMessage(IReadOnlyList<int> tools, bool spindleLeaves)
    {
        // Tools print as "T" followed by their index in invariant culture, in the order the facts
        // give them. For example, tools 1 and 3 give "T1, T3".
        return $"{string.Join(", ", tools.Select(t => "T" + t.ToString(CultureInfo.InvariantCulture)))}: the stress ratio could not be evaluated on any cut (the cutter is not a milling cutter, its beam material is not set or has no known strength, or no beam section lies outside the tip zone), so the cuts fall into {"Load not evaluated"}{(spindleLeaves ? " unless a spindle leaf takes them first" : "")}.";
    }

    private sealed record ScopedRanges(string Scope, object[] Listed, int More, string Text);
}
