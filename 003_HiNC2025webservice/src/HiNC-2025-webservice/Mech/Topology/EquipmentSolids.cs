using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcMech.Solids;

namespace SyleMex_webservice.Mech.Topology
{
    /// <summary>
    /// The solids of an equipment "frame" — the machine chain and fixture of both the setup
    /// and the runtime equipment together.
    /// </summary>
    public static class EquipmentSolids
    {
        /// <summary>
        /// A null setup or runtime, or a missing part, adds no solids; order is setup chain, setup
        /// fixture, runtime chain, runtime fixture.
        /// </summary>
        public static IEnumerable<Solid> Of(SetupEquipment setup, MachiningEquipment runtime)
        {
            foreach (Solid solid in SolidsOf(setup?.MachiningChain))
                yield return solid;
            foreach (Solid solid in SolidsOf(setup?.Fixture))
                yield return solid;
            foreach (Solid solid in SolidsOf(runtime?.MachiningChain))
                yield return solid;
            foreach (Solid solid in SolidsOf(runtime?.Fixture))
                yield return solid;
        }

        static IEnumerable<Solid> SolidsOf(IGetAnchorToSolidDictionary part)
        {
            var anchorsToSolids = part?.GetAnchorToSolidDictionary();
            if (anchorsToSolids == null)
                return Array.Empty<Solid>();
            // Null solids are dropped.
            return anchorsToSolids.Values.Where(solid => solid != null).ToArray();
        }

        /// <summary>
        /// Whether the instance is held — directly or through other instances — by the equipment
        /// frame, i.e. whether some equipment solid's geometry/transformer parts, recursively,
        /// contain the instance.
        /// The walk is retried a few times when a collection changes while being walked.
        /// </summary>
        public static bool Hold(SetupEquipment setup, MachiningEquipment runtime, object target)
        {
            if (target == null)
                return false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // A fresh set per attempt, so nodes seen in a failed walk are visited again.
                    var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
                    foreach (var solid in Of(setup, runtime))
                        if (Reaches(solid, target, seen))
                            return true;
                    return false;
                }
                catch (InvalidOperationException)
                {
                    // the collection changed while being walked; try again
                }
            }
            // After three walks that each hit a changed collection, the instance is reported as
            // held.
            return true;
        }

        static bool Reaches(object node, object target, HashSet<object> seen)
        {
            // Reference-based seen set: a node reached again through another path or a cycle is
            // walked once and answers false there.
            if (node == null || !seen.Add(node))
                return false;
            // Object reference comparison, not Equals.
            if (node == target)
                return true;
            switch (node)
            {
                case Solid solid:
                    return Reaches(solid.Geom, target, seen);
                case TransformationGeom tg:
                    return Reaches(tg.Geom, target, seen)
                        || Reaches(tg.Transformer, target, seen);
                case GeomCombination gc:
                    // ToArray copies the sources before recursing; a change during the copy throws
                    // InvalidOperationException, which Hold catches and retries.
                    return gc.StlSources?.ToArray().Any(item => Reaches(item, target, seen)) == true;
                case StackTransformer st:
                    return st.GetStack()?.ToArray().Any(item => Reaches(item, target, seen)) == true;
                case GeneralTransform gt:
                    return Reaches(gt.Translation, target, seen)
                        || Reaches(gt.Rotation, target, seen);
                default:
                    return false;
            }
        }
    }
}
