/*
 * Draws the machining execution scene and reports its bounds, with a BitArray of RenderingFlag
 * values choosing which parts appear. Display first stacks the overlay bars (dimension, color
 * scale, diff) upward by a running offset. It then draws the equipment assembly in white inside a
 * collision-color scope. The assembly is drawn from the root anchor that GetAnchor picks, with the
 * anchored displayees built by GetAnchoredDisplayeeList. ExpandToBox3d uses the same anchor and
 * list, so the box covers what Display would draw. The two coordinate-entry displayees are created
 * lazily and read the project's environment and equipment through callbacks.
 */
using Hi.Coloring;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Geom;
using Hi.Geom.UnitUtils;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;
using Hi.Numerical;
using Hi.Milling.MillingTools;
using System;
using System.Collections.Generic;
using System.Linq;
using static Hi.NcMech.Solids.Solid;

namespace SyleMex_webservice.Disp;

public class ExecutionDisplayee : IDisplayee, IExpandToBox3d, IGetAnchor
{
    public LocalProjectService LocalProjectService { get; set; }
    // If null, physics is assumed to be enabled.
    public Func<bool>? EnablePhysics { get; set; }
    /// <summary>
    /// Starts with the dimension bar, workpiece, fixture and ClStrip on. Every other flag,
    /// including Machine and MachiningTool, stays off until set, so by default GetRootAnchor falls
    /// through to the workpiece anchor.
    /// </summary>
    public System.Collections.BitArray RenderingFlagBitArray { get; set; } = new(EnumUtil.GetEnumBitArrayCap<RenderingFlag>())
    {
        [(int)RenderingFlag.DimensionBar] = true,
        [(int)RenderingFlag.Workpiece] = true,
        [(int)RenderingFlag.Fixture] = true,
        [(int)RenderingFlag.ClStrip] = true
    };
    public MachiningProject MachiningProject => LocalProjectService.MachiningProject;
    public ExecutionDisplayee(LocalProjectService localProjectService,
                              Func<bool>? enablePhysics = null)
    {
        LocalProjectService = localProjectService;
        EnablePhysics = enablePhysics;
    }

    IsoCoordinateEntryDisplayee _isoCoordinateEntryDisplayee;
    /// <summary>
    /// Created on first access and then reused. The equipment lambda reads LocalProjectService each
    /// time, so a later equipment change is seen without recreating the displayee.
    /// </summary>
    public IsoCoordinateEntryDisplayee IsoCoordinateEntryDisplayee => _isoCoordinateEntryDisplayee ??= new(TryGet, () => LocalProjectService.MachiningEquipment);
    HeidenhainCoordinateEntryDisplayee _heidenhainCoordinateEntryDisplayee;
    public HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee => _heidenhainCoordinateEntryDisplayee ??= new(() => MachiningProject.NcEnv, () => LocalProjectService.MachiningEquipment);

    /// <summary>
    /// Builds a fresh list on every call, one section per RenderingFlag. Each section adds its
    /// parts only when its flag is set and the part exists.
    /// </summary>
    private List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
    {
        List<IAnchoredDisplayee> anchoredDisplayeeList = [];

        // Without a project, the list is empty, so the assembly is drawn or measured with no extra
        // displayees.
        if (MachiningProject is not { } machiningProject)
            return anchoredDisplayeeList;

        var lps = LocalProjectService;
        var env = machiningProject.NcEnv;
        var machiningEquipment = lps.MachiningEquipment;
        var workpiece = machiningEquipment?.Workpiece;

        if (RenderingFlagBitArray[(int)RenderingFlag.ClStrip])
        {
            lps.ClStrip.IsKeepingDispAlive = true;
            // The tool path strip is placed at the workpiece's program-zero anchor, which is null
            // when there is no workpiece.
            anchoredDisplayeeList.Add(new AnchoredDisplayee(workpiece?.ProgramZeroAnchor, lps.ClStrip));
        }

        if (RenderingFlagBitArray[(int)RenderingFlag.Machine] && machiningEquipment is not null)
        {
            List<IAnchoredDisplayee> machineAnchoredDisplayees = machiningEquipment.GetAnchoredDisplayeeList() ?? [];

            // Anchors inside the workpiece, tool and fixture assemblies are removed from the
            // machine's list. Those parts are then contributed only by their own flags below, so
            // they are not added twice and are not shown while their flag is off.
            List<Anchor> exclusiveAnchors =
            [
                .. workpiece?.Asmb.DescendantAnchors() ?? [],
                .. ((IGetAsmb)machiningEquipment.MachiningTool)?.GetAsmb().DescendantAnchors() ?? [],
                .. machiningEquipment.Fixture?.Asmb.DescendantAnchors() ?? []
            ];
            HashSet<Anchor> exclusiveAnchorSet = new(exclusiveAnchors);

            anchoredDisplayeeList.AddRange(
                machineAnchoredDisplayees.Where(ad => !exclusiveAnchorSet.Contains(ad.GetAnchor()))
            );
        }

        if (RenderingFlagBitArray[(int)RenderingFlag.Workpiece] && workpiece is not null)
        {
            anchoredDisplayeeList.AddRange(lps.WorkpieceService.GetAnchoredDisplayeeList());
        }

        if (RenderingFlagBitArray[(int)RenderingFlag.MachiningTool])
        {
            var machiningTool = machiningEquipment?.MachiningTool;
            // A milling tool is split into cutter and holder only when EnablePhysics exists and
            // returns false. A null EnablePhysics gives null == false, which is false, so the
            // whole tool is added as one displayee at its anchor.
            if ((machiningTool as MillingTool) is { } millingTool 
                && EnablePhysics?.Invoke() == false)
            {
                if (millingTool.Cutter is Hi.Milling.Cutters.MillingCutter cutter)
                    anchoredDisplayeeList.Add(cutter);
                if (millingTool.Holder is MillingHolder holder)
                    anchoredDisplayeeList.Add(holder);
            }
            else if (machiningTool is not null)
            {
                anchoredDisplayeeList.Add(new AnchoredDisplayee(machiningTool.GetAnchor(), machiningTool));
            }
        }

        if (RenderingFlagBitArray[(int)RenderingFlag.Fixture])
        {
            if (machiningEquipment?.Fixture is not null)
            {
                anchoredDisplayeeList.Add(new AnchoredDisplayee(machiningEquipment.Fixture.GetAnchor(), machiningEquipment.Fixture));
            }
        }

        if (RenderingFlagBitArray[(int)RenderingFlag.ReferenceWorkpiece] && workpiece is not null)
        {
            anchoredDisplayeeList.Add(workpiece.ProgramZeroAnchor);
        }

        if (RenderingFlagBitArray[(int)RenderingFlag.IsoCoordinateEntry])
        {
            anchoredDisplayeeList.Add(IsoCoordinateEntryDisplayee);
        }

        // The ISO entry is added whenever its flag is set, but the Heidenhain entry also needs the
        // environment's CNC brand to be HEIDENHAIN.
        if (RenderingFlagBitArray[(int)RenderingFlag.HeidenhainCoordinateEntry] && env.CncBrand == CncBrand.HEIDENHAIN)
        {
            anchoredDisplayeeList.Add(HeidenhainCoordinateEntryDisplayee);
        }

        return anchoredDisplayeeList;
    }

    /// <summary>
    /// Picks the first available anchor in priority order: Machine, Workpiece, Fixture,
    /// MachiningTool. Each level is tried only if its flag is set. For example, with Machine off,
    /// Workpiece on and no workpiece loaded, the fixture's anchor is used when Fixture is on.
    /// Returns null when no level yields an anchor.
    /// </summary>
    internal static Anchor? GetRootAnchor(LocalProjectService localProjectService, System.Collections.BitArray renderingFlagBitArray)
    {
        var machiningEquipment = localProjectService?.MachiningEquipment;
        Anchor? anchor = null;
        if (renderingFlagBitArray[(int)RenderingFlag.Machine])
        {
            anchor = machiningEquipment?.GetAnchor();
        }

        if (anchor == null && renderingFlagBitArray[(int)RenderingFlag.Workpiece])
        {
            anchor = machiningEquipment?.Workpiece?.GetAnchor();
        }

        if (anchor == null && renderingFlagBitArray[(int)RenderingFlag.Fixture])
        {
            anchor = machiningEquipment?.Fixture?.GetAnchor();
        }

        if (anchor == null && renderingFlagBitArray[(int)RenderingFlag.MachiningTool])
        {
            anchor = machiningEquipment?.MachiningTool?.GetAnchor();
        }
        return anchor;
    }

    public Anchor? GetAnchor()
    {
        return GetRootAnchor(LocalProjectService, RenderingFlagBitArray);
    }

    public void Display(Bind bind)
    {
        // When the workpiece is shown without the ClStrip, the strip is not in the displayee list,
        // so a requested drawing refresh of it is carried out here instead.
        if (RenderingFlagBitArray[(int)RenderingFlag.Workpiece] && !RenderingFlagBitArray[(int)RenderingFlag.ClStrip])
        {
            if (LocalProjectService?.ClStrip.CallRefreshDrawing ?? false)
            {
                LocalProjectService?.ClStrip.RefreshDrawingInRendering(false);
            }
        }
        bind.PushCoveringPixelMode();
        // dimH is the vertical offset for the next overlay bar. With the dimension and color bars
        // both drawn, the diff bar sits at DimensionBar.OffsetH + ColorScaleBar.OffsetH. A skipped
        // bar adds nothing, so the next bar moves down into its place. Each bar is wrapped in
        // Push/Trans/Pop so its translation does not carry over.
        double dimH = 0;
        if (RenderingFlagBitArray[(int)RenderingFlag.DimensionBar])
        {
            bind.ModelMatStack.Push();
            bind.ModelMatStack.Trans(0, dimH, 0);
            DimensionBar.Display(bind, "mm");
            bind.ModelMatStack.Pop();
            dimH += DimensionBar.OffsetH;
        }
        var dcg = MachiningProject?.MillingGuide?.DictionaryColorGuide;
        if (RenderingFlagBitArray[(int)RenderingFlag.ColorScaleBar])
        {
            // The color bar is drawn only when the selected color guide supplies a range rule.
            // Otherwise dimH is left unchanged.
            if (dcg?.SelectedColorGuide is IGetRangeColorRule { } irgcr
                && irgcr.GetRangeColorRule() is { } rule)
            {
                bind.ModelMatStack.Push();
                bind.ModelMatStack.Trans(0, dimH, 0);
                PropertyAccess<MachiningStep>? pa = null;
                if (dcg.SelectedKey is { } k)
                    LocalProjectService?.StepPropertyAccessDictionary?.TryGetValue(k, out pa);
                // The unit comes from the property access registered under the selected key. A
                // missing key or entry gives the default unit. Percent units get value labels
                // through PercentText, and other units get a bar with an empty unit text.
                var barUnit = pa?.PresentAttribute?.Unit ?? default;
                if (UnitConvertUtil.IsPercent(barUnit))
                    ColorScaleBar.DisplayWithValueText(bind, rule.Floor, rule.Ceiling, rule.GetRgb,
                        "L.",
                        v => PercentText.Of(v, barUnit));
                else
                    ColorScaleBar.Display(bind, rule.Floor, rule.Ceiling, rule.GetRgb,
                        "L.",
                        "");
                bind.ModelMatStack.Pop();
                dimH += ColorScaleBar.OffsetH;
            }
        }


        // Diff color-scale bar, shown when a diff overlay is active.
        if (LocalProjectService?.WorkpieceService?.HasDiffOverlay == true)
        {
            // Uses the workpiece service's diff range rule and the Df. label, stacked above
            // whatever bars were drawn before it.
            bind.ModelMatStack.Push();
            bind.ModelMatStack.Trans(0, dimH, 0);
            var rule = LocalProjectService.WorkpieceService.DiffRangeColorRule;
            ColorScaleBar.Display(bind, rule.Floor, rule.Ceiling, rule.GetRgb,
                       "Df.",
                       "");
            bind.ModelMatStack.Pop();
            dimH += ColorScaleBar.OffsetH;
        }

        bind.ModelMatStack.Pop();

        // White is pushed as the base color for the assembly and popped once drawing ends.
        bind.PushColorByRgb(1, 1, 1);
        var equipment = LocalProjectService?.MachiningEquipment;
        // The scope is entered with the equipment's IsCollisionRed, or with null when there is no
        // equipment, and is left by the using block after the assembly is drawn.
        using (CollisionRedScope.Enter(equipment == null ? null : equipment.IsCollisionRed))
        {
            // Nothing is drawn when the equipment has no assembly. The root anchor and displayee
            // list are recomputed on each Display call.
            if (equipment?.GetAsmb() is Asmb asmb)
                asmb.Display(bind, GetAnchor(), GetAnchoredDisplayeeList().ToArray());
        }
        bind.PopColor();
    }

    /// <summary>
    /// Leaves dst unchanged when there is no equipment or assembly. Otherwise it expands dst with
    /// the same anchor and displayees that Display uses.
    /// </summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        if (LocalProjectService?.MachiningEquipment is not { } machiningEquipment)
            return;
        if (machiningEquipment.GetAsmb() is not { } asmb)
            return;
        asmb.ExpandToBox3d(ref dst, GetAnchor(), GetAnchoredDisplayeeList().ToArray());
    }

    /// <summary>
    /// Looks up an ISO coordinate offset by id for the ISO coordinate-entry displayee. Returns
    /// false with a default offset when the project, environment or table is missing.
    /// </summary>
    bool TryGet(string id, out vec3d_t offset)
    {
        if (MachiningProject?.NcEnv?.IsoCoordinateTable is { } ct)
            return ct.TryGetCoordinateOffset(id, out offset);
        offset = default;
        return false;
    }
}
