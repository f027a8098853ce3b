/*
 * Reports which cutter-location strip position is selected and whether its machining step is still
 * pending. Of returns default, with null position and step and Pending false, when the service,
 * its ClStrip or its MachiningProject is null. Pending is true only when a position is selected
 * but has no step, and CanStillBeBuilt finds no NC result review, a session running NC lines, and
 * no later position holding a step.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Hi.CutterLocations.ClStrips;
using Hi.MachiningProcs;
using Hi.MachiningSteps;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace SyleMex_webservice.Execution;

internal readonly record struct StripSelection
{
    public StripSelection( ClStripPos Pos, MachiningStep Step, bool Pending )
    {
        this.Pos = Pos;
        this.Step = Step;
        this.Pending = Pending;
    }

    public ClStripPos Pos { get; init; }
    public MachiningStep Step { get; init; }
    public bool Pending { get; init; }

    public void Deconstruct( out ClStripPos Pos, out MachiningStep Step, out bool Pending )
    {
        Pos = this.Pos;
        Step = this.Step;
        Pending = this.Pending;
    }

    internal static StripSelection Of( LocalProjectService service )
    {
        ClStrip clStrip = service?.ClStrip;
        if ( clStrip == null || service.MachiningProject == null )
            return default;

        ClStripPos pos = clStrip.GetSelectedPos();
        MachiningStep step = pos?.MachiningStep;
        return new StripSelection( pos, step,
            pos != null && step == null && CanStillBeBuilt( service, clStrip, pos ) );
    }

    private static bool CanStillBeBuilt( LocalProjectService service, ClStrip clStrip,ClStripPos pos )
    {
        if ( service.NcResultReview != null )
            return false;
        if ( service.MachiningSession?.IsRunningNcLines != true )
            return false;

        int stripPosCount = clStrip.StripPosesCount;
        // Starts at the position after the selected one; if any later position already has a step,
        // the selected one is not pending.
        for ( int index = pos.Index + 1; index < stripPosCount; index++ ) {
            if ( clStrip.GetStripPos( index, false )?.MachiningStep is not null )
                return false;
        }
        return true;
    }
}
