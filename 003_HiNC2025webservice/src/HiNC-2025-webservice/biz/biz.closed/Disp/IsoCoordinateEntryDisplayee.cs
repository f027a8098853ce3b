/*
 * Draws a coordinate frame labelled with an ISO work-offset id, G54 by default, and reports its
 * position for bounding-box growth. TryGetAttacherPos resolves the id to an offset through the
 * delegate and then turns that offset into a position on the equipment. Display and ExpandToBox3d
 * both rely on it, so both do nothing if any step fails. GetAnchor returns the machining chain's
 * anchor.
 */
using System;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcParsers.Dependencys;

namespace SyleMex_webservice.Disp
{
    public class IsoCoordinateEntryDisplayee : IAnchoredDisplayee
    {
        public TryResolveCoordinateOffset CoordinateOffsetResolver { get; set; }

        public Func<IMachiningEquipment>? MillingEquipmentFunc { get; set; }

        /// <summary>
        /// The id is passed to the resolver and also drawn as the label text; a null or empty id
        /// disables drawing.
        /// </summary>
        public string IsoCoordinateId { get; set; } = "G54";


        public IsoCoordinateEntryDisplayee(TryResolveCoordinateOffset coordinateOffsetResolver, Func<IMachiningEquipment> millingEquipmentSource)
        {
            CoordinateOffsetResolver = coordinateOffsetResolver;
            MillingEquipmentFunc = millingEquipmentSource;
        }

        /// <summary>
        /// Checks run in order: empty id, missing or failing resolver, missing equipment, then
        /// position lookup. attacherPos stays default after any early failure.
        /// </summary>
        bool TryGetAttacherPos(out vec3d_t attacherPos)
        {
            attacherPos = default;

            if (string.IsNullOrEmpty(IsoCoordinateId))
                return false;

            if (CoordinateOffsetResolver is null ||
                !CoordinateOffsetResolver(IsoCoordinateId, out var coordinateOffset))
                return false;

            var machiningEquipment = MillingEquipmentFunc?.Invoke();
            if (machiningEquipment is null)
                return false;

            return MachiningEquipmentUtil.TryGetIsoCoordinatePosition(machiningEquipment, coordinateOffset, out attacherPos);
        }

        public void Display(Bind bind)
        {
            if (!TryGetAttacherPos(out var attacherPos))
                return;

            bind.ModelMatStack.Push();
            // Push and Pop keep this translation local to the frame.
            bind.ModelMatStack.Trans(attacherPos);
            CoordinateDrawing.Display(bind, IsoCoordinateId);
            bind.ModelMatStack.Pop();
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            if (!TryGetAttacherPos(out var attacherPos))
                return;

            // Uses the same position as Display, so the box covers the drawn frame's origin.
            dst = dst.Expanded(attacherPos);
        }

        public Anchor? GetAnchor()
        {
            var machiningEquipment = MillingEquipmentFunc?.Invoke();
            if (machiningEquipment is null)
                return null;

            var machiningChain = machiningEquipment.GetMachiningChain();
            if (machiningChain is null)
                return null;

            // Anchors to the chain itself rather than to its table mount.
            return machiningChain.GetAnchor();
        }
    }
}
