/*
 * Draws a labelled coordinate frame for a Heidenhain datum preset (HeidenhainCycleDef247Q339)
 * and/or datum shift (HeidenhainCycleDef7Arg), and reports that frame's position for bounding-box
 * growth. Display and ExpandToBox3d run the same chain of guards: a HEIDENHAIN environment,
 * equipment present, a machine position at table-mount zero, and at least one datum set. When all
 * pass, both place the frame at the offset from NcFlagUtil minus that machine position. GetAnchor
 * supplies the table mount's anchor, and the frame is positioned against it.
 */
using System;
using System.Linq;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcParsers.Dependencys;
using Hi.Numerical;
using Hi.Numerical.NcArgs;

namespace SyleMex_webservice.Disp
{
    public class HeidenhainCoordinateEntryDisplayee : IAnchoredDisplayee
    {
        /// <summary>
        /// Invoked again on every Display and ExpandToBox3d call, so the environment is read at
        /// draw time rather than fixed when the object is built.
        /// </summary>
        public Func<HardNcEnv>? NcEnvFunc { get; set; }

        public Func<IMachiningEquipment>? MillingEquipmentFunc { get; set; }


        HardNcEnv NcEnv => NcEnvFunc?.Invoke();

        public bool ShowHeidenhainDatumPreset { get; set; } = true;

        public bool ShowHeidenhainDatumShift { get; set; } = true;

        /// <summary>
        /// Zero means no preset; any nonzero value both allows drawing and appears in the label.
        /// </summary>
        public int HeidenhainCycleDef247Q339 { get; set; }

        public HeidenhainCycleDef7Arg? HeidenhainCycleDef7Arg { get; set; }


        public HeidenhainCoordinateEntryDisplayee(Func<HardNcEnv> ncEnvFunc, Func<IMachiningEquipment> millingEquipmentSource)
        {
            NcEnvFunc = ncEnvFunc;
            MillingEquipmentFunc = millingEquipmentSource;
        }

        public void Display(Bind bind)
        {
            // Only show for HEIDENHAIN brand
            var ncEnv = NcEnv;
            if (ncEnv is null || NcEnv.CncBrand != CncBrand.HEIDENHAIN)
                return;

            var machiningEquipment = MillingEquipmentFunc?.Invoke();
            if (machiningEquipment is null)
                return;

            // The frame is placed relative to this position, so if it cannot be found nothing is
            // drawn.
            if (!MachiningEquipmentUtil.TryGetMachinePositionAtTableMountZero(machiningEquipment, out vec3d_t machiningPos))
                return;

            // Only show if there's something to display
            if (HeidenhainCycleDef247Q339 == 0 && HeidenhainCycleDef7Arg is null)
                return;

            // Compute the coordinate offset
            var coordOffset = NcFlagUtil.GetHeidenhainCoordinateOffset(
                HeidenhainCycleDef247Q339,
                HeidenhainCycleDef7Arg,
                ncEnv);

            // Build the label text
            string text;
            {
                // A part shows only when its datum is set and its Show flag is on.
                string? presetText = null;
                if (HeidenhainCycleDef247Q339 != 0 && ShowHeidenhainDatumPreset)
                    presetText = $"Datum Preset Q339={HeidenhainCycleDef247Q339}";

                string? shiftText = null;
                if (HeidenhainCycleDef7Arg is not null && ShowHeidenhainDatumShift)
                    shiftText = $"Datum Shift: {HeidenhainCycleDef7Arg?.ToString() ?? "None"}";

                // Nulls are dropped so the separator appears only when both parts exist. For
                // example, Q339=2 plus a shift gives "Datum Preset Q339=2, Datum Shift: ...". If
                // both Show flags hide their parts, the label is empty but the frame is still
                // drawn.
                text = string.Join(", ", new[] { presetText, shiftText }.Where(v => v is not null));
            }

            // Push and Pop bracket the translation so it affects only this frame and not later
            // drawing on the same bind.
            bind.ModelMatStack.Push();
            // This is the same vector ExpandToBox3d adds, so the drawn frame lies at the point the
            // box is grown to.
            bind.ModelMatStack.Trans(coordOffset - machiningPos);
            CoordinateDrawing.Display(bind, text);
            bind.ModelMatStack.Pop();
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // Only expand for HEIDENHAIN brand
            var ncEnv = NcEnv;
            if (ncEnv is null || NcEnv.CncBrand != CncBrand.HEIDENHAIN)
                return;

            var machiningEquipment = MillingEquipmentFunc?.Invoke();
            if (machiningEquipment is null)
                return;

            if (!MachiningEquipmentUtil.TryGetMachinePositionAtTableMountZero(machiningEquipment, out vec3d_t machiningPos))
                return;

            // These guards mirror Display, so the box only grows when a frame would actually be
            // drawn.
            if (HeidenhainCycleDef247Q339 == 0 && HeidenhainCycleDef7Arg is null)
                return;

            var coordOffset = NcFlagUtil.GetHeidenhainCoordinateOffset(
                HeidenhainCycleDef247Q339,
                HeidenhainCycleDef7Arg,
                ncEnv);

            dst = dst.Expanded(-machiningPos + coordOffset);
        }

        /// <summary>
        /// Unlike Display and ExpandToBox3d, this does not check the CNC brand.
        /// </summary>
        public Anchor? GetAnchor()
        {
            var machiningEquipment = MillingEquipmentFunc?.Invoke();
            if (machiningEquipment is null)
                return null;

            var machiningChain = machiningEquipment.GetMachiningChain();
            if (machiningChain is null)
                return null;

            var tableMount = machiningChain.GetTableMount();
            if (tableMount is null)
                return null;

            // Returns the table mount's anchor, which matches the table-mount-zero position
            // subtracted above.
            return tableMount.GetAnchor();
        }
    }
}
