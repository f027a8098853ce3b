using System.Collections.Generic;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// The shaper profile a cutter is given: an APT kind (column, cone, ball, taper, general) and its
    /// parameters. A parameter the kind does not take is ignored; a taper's Rz may be left out.
    /// </summary>
    public class ShaperProfileDto
    {
        /// <summary>The APT kind: ColumnApt, ConeApt, BallApt, TaperApt or GeneralApt (the short names too).</summary>
        public string AptType { get; set; }
        /// <summary>The cutting diameter D in millimetres.</summary>
        public double Diameter_mm { get; set; }
        /// <summary>The corner radius Rc in millimetres.</summary>
        public double? Rc_mm { get; set; }
        /// <summary>The radial offset Rr of the corner centre in millimetres.</summary>
        public double? Rr_mm { get; set; }
        /// <summary>The axial offset Rz of the corner centre in millimetres.</summary>
        public double? Rz_mm { get; set; }
        /// <summary>The bottom angle Alpha in degrees.</summary>
        public double? Alpha_deg { get; set; }
        /// <summary>The side taper angle Beta in degrees.</summary>
        public double? Beta_deg { get; set; }
        /// <summary>The flute height in millimetres.</summary>
        public double FluteHeight_mm { get; set; }
    }

    /// <summary>A side contour: ConstHelixSideContour with its angles, or FreeformSideContour with its span points.</summary>
    public class SideContourDto
    {
        /// <summary>The kind: ConstHelixSideContour (ConstHelix) or FreeformSideContour (Freeform).</summary>
        public string Type { get; set; }
        /// <summary>The helix angle in degrees.</summary>
        public double? Helix_deg { get; set; }
        /// <summary>The radial rake angle in degrees.</summary>
        public double? RadialRakeAngle_deg { get; set; }
        /// <summary>The radial relief angle in degrees.</summary>
        public double? RadialReliefAngle_deg { get; set; }
        /// <summary>A free-form contour's span points, each as CSV text.</summary>
        public List<string> SpanContourPosCsvList { get; set; }
    }

    /// <summary>A bottom contour: SlideBottomContour with its angles, or FreeformBottomContour with its span points.</summary>
    public class BottomContourDto
    {
        /// <summary>The kind: SlideBottomContour (Slide) or FreeformBottomContour (Freeform).</summary>
        public string Type { get; set; }
        /// <summary>The axial rake angle in degrees.</summary>
        public double? AxialRakeAngle_deg { get; set; }
        /// <summary>The disk (dish) angle in degrees.</summary>
        public double? DiskAngle_deg { get; set; }
        /// <summary>The eccentric angle in degrees.</summary>
        public double? EccentricAngle_deg { get; set; }
        /// <summary>The cutter length on the bottom projection in millimetres.</summary>
        public double? CutterLengthOnBottomProjection_mm { get; set; }
        /// <summary>The outer radius in millimetres.</summary>
        public double? OuterRadius_mm { get; set; }
        /// <summary>A free-form contour's span points, each as CSV text.</summary>
        public List<string> SpanContourPosCsvList { get; set; }
    }

    /// <summary>One flute's contour: its offset angle, side and bottom parts.</summary>
    public class FluteContourDto
    {
        /// <summary>The flute's angular offset in degrees.</summary>
        public double? FluteOffsetAngle_deg { get; set; }
        /// <summary>The side contour, or null for none.</summary>
        public SideContourDto SideContour { get; set; }
        /// <summary>The bottom contour, or null for none.</summary>
        public BottomContourDto BottomContour { get; set; }
    }

    /// <summary>The fluting: uniform (a baseline contour on each track) or free (contours edited one by one).</summary>
    public class FlutingDto
    {
        /// <summary>The kind: UniformFluting (Uniform) or FreeFluting (Free).</summary>
        public string Type { get; set; }
        /// <summary>A uniform fluting's number of flutes; 2 when left out.</summary>
        public int? TrackNum { get; set; }
        /// <summary>A uniform fluting's baseline offset angle in degrees.</summary>
        public double? FluteOffsetAngle_deg { get; set; }
        /// <summary>A uniform fluting's side contour.</summary>
        public SideContourDto SideContour { get; set; }
        /// <summary>A uniform fluting's bottom contour.</summary>
        public BottomContourDto BottomContour { get; set; }
    }

    /// <summary>The cutter's general properties; each field left out keeps its value.</summary>
    public class GeneralDto
    {
        /// <summary>The hone radius in micrometres.</summary>
        public double? HoneRadius_um { get; set; }
        /// <summary>The relief angle in degrees.</summary>
        public double? ReliefAngle_deg { get; set; }
        /// <summary>Custom (hold a mass) or EvaluateByVolume (estimate it).</summary>
        public Hi.Milling.Cutters.MillingCutter.MassAssignmentMode? ShankMassAssignmentMode { get; set; }
        /// <summary>The shank mass to hold, in grams.</summary>
        public double? ShankMass_g { get; set; }
    }

    /// <summary>The cutter's feed-optimisation limits; a field left out takes its default.</summary>
    public class OptLimitDto
    {
        /// <summary>Whether the cutter takes part in the optimisation.</summary>
        public bool EnableOpt { get; set; }
        /// <summary>The safety factor against yielding; 3 when left out.</summary>
        public double? YieldingSafetyFactor { get; set; }
        /// <summary>Whether the feed is kept above the minimum uncut chip thickness; true when left out.</summary>
        public bool? EnableLimitByMinimumUncutChipThickness { get; set; }
        /// <summary>Whether the feed is limited by the relief angle; true when left out.</summary>
        public bool? EnableLimitByReliefAngle { get; set; }
        /// <summary>The least feed per tooth in millimetres; 0 when left out.</summary>
        public double? MinFeedPerTooth_mm { get; set; }
        /// <summary>The greatest feed per tooth in millimetres; 999 when left out.</summary>
        public double? MaxFeedPerTooth_mm { get; set; }
    }

    /// <summary>The cutter's integral mode.</summary>
    public class IntegralModeDto
    {
        /// <summary>SolidEnd or InsertEnd.</summary>
        public Hi.Milling.Cutters.MillingCutter.IntegralModeEnum? IntegralMode { get; set; }
    }

    /// <summary>An insert-end cutter's insert fields; each field left out keeps its value.</summary>
    public class InsertDto
    {
        /// <summary>The number of inserts, at least 1.</summary>
        public int? InsertNum { get; set; }
        /// <summary>The mass of one insert in grams.</summary>
        public double? SingleInsertMass_g { get; set; }
        /// <summary>The insert thickness in millimetres.</summary>
        public double? InsertThickness_mm { get; set; }
    }

    /// <summary>The inner beam's and the area-equivalent core's kinds, with their family or ratio.</summary>
    public class InnerBeamDto
    {
        /// <summary>The inner beam's kind: FluteDependentRatioProfile, ConstRatioProfile, CustomSpinningProfile or None.</summary>
        public string Type { get; set; }
        /// <summary>A flute-dependent inner beam's family.</summary>
        public string Family { get; set; }
        /// <summary>A constant-ratio inner beam's ratio, in (0, 1].</summary>
        public double? RadiusRatio { get; set; }
        /// <summary>The core's kind: Automatic, FluteDependentAreaEquivalentRatioProfile or ConstRatioProfile.</summary>
        public string AreaType { get; set; }
        /// <summary>A flute-dependent core's family.</summary>
        public string AreaFamily { get; set; }
        /// <summary>A constant-ratio core's ratio, in (0, 1].</summary>
        public double? AreaRadiusRatio { get; set; }
    }
}
