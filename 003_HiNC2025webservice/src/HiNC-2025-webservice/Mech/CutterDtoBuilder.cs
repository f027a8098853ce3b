using Hi.Common;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// The wire form of a milling cutter, as the tool house and the cutter routes answer it. Each part reads
    /// back in the shape its setter takes (<see cref="ShaperProfileDto"/>, <see cref="FlutingDto"/>,
    /// <see cref="GeneralDto"/>, <see cref="InsertDto"/>, …); a value that cannot be read is null, with the
    /// read failure beside it.
    /// </summary>
    public static class CutterDtoBuilder
    {
        /// <summary>
        /// The cutter's DTO, with <paramref name="messages"/> (thermal warnings and the like) as its
        /// <c>messages</c>; <paramref name="readError"/> makes the report of a value that could not be read.
        /// </summary>
        public static object Build(MillingCutter mc, List<ShellMessageDto> messages, Func<Exception, object> readError)
        {
            var (shankMass, shankMassError) = Read(() => mc.ShankMass_g, readError);
            var (diameter, diameterError) = Read(() => mc.EffectiveCuttingDiameter_mm, readError);
            var (fluteHeight, fluteHeightError) = Read(() => mc.FluteHeight_mm, readError);
            var opt = mc.MillingCutterOptLimit;
            return new
            {
                type = KindNameUtil.KindName(mc),
                shaperProfile = BuildShaperProfileDto((mc.ShaperProfile as AptProfile)?.Apt),
                shaperProfileKind = mc.ShaperProfile == null ? null : KindNameUtil.KindName(mc.ShaperProfile),
                fluting = BuildFlutingDto(mc.Fluting),
                effectiveCuttingDiameter_mm = diameter,
                fluteHeight_mm = fluteHeight,
                profileReadError = diameterError ?? fluteHeightError,
                exposedHeight_mm = Finite(mc.ExposedHeight_mm),
                general = new
                {
                    honeRadius_um = Finite(mc.HoneRadius_um),
                    reliefAngle_deg = Finite(mc.ReliefAngle_deg),
                    shankMassAssignmentMode = mc.ShankMassAssignmentMode.ToString(),
                    shankMass_g = shankMass,
                    shankMassReadError = shankMassError,
                },
                optLimit = opt == null ? null : new
                {
                    opt.EnableOpt,
                    yieldingSafetyFactor = Finite(opt.YieldingSafetyFactor),
                    opt.EnableLimitByMinimumUncutChipThickness,
                    opt.EnableLimitByReliefAngle,
                    minFeedPerTooth_mm = Finite(opt.MinFeedPerTooth_mm),
                    maxFeedPerTooth_mm = Finite(opt.MaxFeedPerTooth_mm),
                },
                integralMode = mc.IntegralMode.ToString(),
                insert = new
                {
                    mc.InsertNum,
                    singleInsertMass_g = Finite(mc.SingleInsertMass_g),
                    insertThickness_mm = Finite(mc.InsertThickness_mm),
                },
                innerBeam = BuildInnerBeamDto(mc.InnerBeamProfile),
                innerBeamArea = BuildInnerBeamAreaDto(mc, readError),
                fluteMaterial = MaterialDto(mc.FluteMaterial, mc.FluteMaterialFile),
                shankMaterial = MaterialDto(mc.ShankMaterial, mc.ShankMaterialFile),
                coatingLayers = (mc.CoatingLayerList ?? new List<Hi.Physics.ThermalLayer1D>()).Select((layer, index) => new
                {
                    index,
                    materialName = layer.Material?.Name,
                    length_um = Finite(layer.Length_um),
                }).ToList(),
                upperBeamKind = mc.UpperBeamGeom == null ? null : KindNameUtil.KindName(mc.UpperBeamGeom),
                messages = messages ?? new List<ShellMessageDto>(),
            };
        }

        /// <summary>
        /// The read-failure report of the cutter routes for tool <paramref name="id"/>: the failure is logged
        /// (<see cref="LogReadError"/>) and answered as <see cref="ReadFailure.From"/> gives it, paths scrubbed.
        /// </summary>
        public static Func<Exception, object> LogAndScrubReadError(ILogger logger, NamedRootResolver roots, int id)
            => ex =>
            {
                LogReadError(logger, id, ex);
                return ReadFailure.From(ex, roots);
            };

        /// <summary>Logs a failed read of tool <paramref name="id"/>'s cutter: a file's failure as a warning, anything else as an error.</summary>
        public static void LogReadError(ILogger logger, int id, Exception ex)
        {
            if (ex is IOException)
                logger?.LogWarning("A value of the cutter of tool {Id} could not be read: {Reason}", id, ex.Message);
            else
                logger?.LogError(ex, "Failed to read a value of the cutter of tool {Id}", id);
        }

        /// <summary>The inner beam's kind, with its family, ratio or geometry kind; <c>None</c> for no inner beam.</summary>
        public static object BuildInnerBeamDto(IInnerBeamProfile profile) => profile switch
        {
            null => new { type = "None", family = (string)null, radiusRatio = (double?)null, geomKind = (string)null },
            FluteDependentRatioProfile fd => new { type = KindNameUtil.KindName(fd), family = fd.Family.ToString(), radiusRatio = Finite(fd.RadiusRatio), geomKind = (string)null },
            ConstRatioProfile c => new { type = KindNameUtil.KindName(c), family = (string)null, radiusRatio = Finite(c.RadiusRatio), geomKind = (string)null },
            CustomSpinningProfile s => new { type = KindNameUtil.KindName(s), family = (string)null, radiusRatio = (double?)null,
                geomKind = s.Geom == null ? null : KindNameUtil.KindName(s.Geom) },
            _ => new { type = KindNameUtil.KindName(profile), family = (string)null, radiusRatio = (double?)null, geomKind = (string)null },
        };

        /// <summary>
        /// The area-equivalent core's kind (<c>Automatic</c> where it follows the inner beam), its family and the
        /// ratio in effect: an automatic core takes the area-equivalent table of a flute-dependent inner beam's
        /// family, or a constant inner beam's ratio, and has none otherwise.
        /// </summary>
        public static object BuildInnerBeamAreaDto(MillingCutter mc, Func<Exception, object> readError)
        {
            var area = mc.InnerBeamAreaProfile;
            var (ratio, error) = Read(() => area switch
            {
                ConstRatioProfile c => c.RadiusRatio,
                FluteDependentAreaEquivalentRatioProfile ad => ad.RadiusRatio,
                FluteDependentRatioProfile fd => fd.RadiusRatio,
                null => mc.InnerBeamProfile switch
                {
                    FluteDependentRatioProfile fd => new FluteDependentAreaEquivalentRatioProfile
                    {
                        FluteNumSource = () => (mc.Fluting as IGetFluteNum)?.GetFluteNum() ?? 0,
                        Family = fd.Family,
                    }.RadiusRatio,
                    ConstRatioProfile c => c.RadiusRatio,
                    _ => double.NaN,
                },
                _ => double.NaN,
            }, readError);
            return new
            {
                type = area == null ? CutterController.InnerBeamAreaAutomatic : KindNameUtil.KindName(area),
                family = (area as FluteDependentAreaEquivalentRatioProfile)?.Family.ToString(),
                radiusRatio = ratio,
                readError = error,
            };
        }

        /// <summary>One flute's contour in the shape <see cref="FluteContourDto"/> takes.</summary>
        public static object BuildFluteContourDto(FluteContour fc) => fc == null ? null : new
        {
            fluteOffsetAngle_deg = Finite(fc.FluteOffsetAngle_deg),
            sideContour = WorkingContourDto(fc.BaseSideContour),
            bottomContour = WorkingContourDto(fc.BaseBottomContour),
        };

        private static object BuildShaperProfileDto(IAptBased apt) => apt == null ? null : new
        {
            aptType = KindNameUtil.KindName(apt),
            diameter_mm = Finite(apt.Diameter_mm),
            rc_mm = Finite((apt as IAptRc)?.Rc_mm),
            rr_mm = Finite((apt as GeneralApt)?.Rr_mm),
            rz_mm = Finite((apt as GeneralApt)?.Rz_mm ?? (apt as TaperApt)?.Rz_mm),
            alpha_deg = Finite((apt as GeneralApt)?.Alpha_deg ?? (apt as TaperApt)?.Alpha_deg ?? (apt as ConeApt)?.Alpha_deg),
            beta_deg = Finite((apt as GeneralApt)?.Beta_deg ?? (apt as TaperApt)?.Beta_deg),
            fluteHeight_mm = Finite(apt.FluteHeight_mm),
        };

        private static object BuildFlutingDto(IFluting fluting) => fluting switch
        {
            null => null,
            UniformFluting u => new
            {
                type = KindNameUtil.KindName(u),
                fluteNum = u.GetFluteNum(),
                trackNum = (int?)u.TrackNum,
                baselineOneContour = BuildFluteContourDto(u.BaselineOneContour),
                contours = (List<object>)null,
            },
            FreeFluting f => new
            {
                type = KindNameUtil.KindName(f),
                fluteNum = f.GetFluteNum(),
                trackNum = (int?)null,
                baselineOneContour = (object)null,
                contours = f.ContourList?.Select(BuildFluteContourDto).ToList(),
            },
            _ => new { type = KindNameUtil.KindName(fluting), fluteNum = fluting.GetFluteNum(), trackNum = (int?)null, baselineOneContour = (object)null, contours = (List<object>)null },
        };

        private static object WorkingContourDto(IWorkingContour contour) => contour switch
        {
            null => null,
            ConstHelixSideContour h => new
            {
                type = KindNameUtil.KindName(h),
                helix_deg = Finite(h.Helix_deg),
                radialRakeAngle_deg = Finite(h.RadialRakeAngle_deg),
                radialReliefAngle_deg = Finite(h.RadialReliefAngle_deg),
            },
            FreeformSideContour s => new { type = KindNameUtil.KindName(s), spanContourPosCsvList = s.SpanContourPosList?.Select(p => p.CsvText).ToList() },
            SlideBottomContour b => new
            {
                type = KindNameUtil.KindName(b),
                axialRakeAngle_deg = Finite(b.AxialRakeAngle_deg),
                diskAngle_deg = Finite(b.DiskAngle_deg),
                eccentricAngle_deg = Finite(b.EccentricAngle_deg),
                cutterLengthOnBottomProjection_mm = Finite(b.CutterLengthOnBottomProjection_mm),
                outerRadius_mm = Finite(b.OuterRadius_mm),
            },
            FreeformBottomContour fb => new { type = KindNameUtil.KindName(fb), spanContourPosCsvList = fb.SpanContourPosList?.Select(p => p.CsvText).ToList() },
            _ => (object)new { type = KindNameUtil.KindName(contour) },
        };

        private static object MaterialDto(Hi.Physics.IStructureMaterial material, string file)
            => material == null && string.IsNullOrEmpty(file) ? null : new { name = material?.Name, file };

        // A value read with its failure: a value that is not finite reads as null; a failed read as null with the report.
        private static (double? value, object error) Read(Func<double> read, Func<Exception, object> readError)
        {
            try { return (Finite(read()), null); }
            catch (Exception ex) { return (null, readError?.Invoke(ex)); }
        }

        private static double? Finite(double? value) => value is { } d && double.IsFinite(d) ? d : null;
    }
}
