/*
 * Builds the display rows for the step selected in the project's cutter-location strip: each
 * present that the user settings show gets a localized name, short name, formatted value and
 * plain-text unit. GetSelectedStepInfo collects the displayed presents and the modulo axes once,
 * then calls FormatValue for each entry. FormatValue tries a step color tree first, then
 * registered value labels, then NaN, infinity, modulo and percent handling, and finally the
 * present's format string. Value failures share the failedKeys set, so each key warns once and
 * later logs at Debug.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SyleMex_webservice.Common;
using SyleMex_webservice.Environments;
using Hi.Geom.UnitUtils;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.CutterLocations.ClStrips;

namespace SyleMex_webservice.Execution
{
    public class SelectedStepInfoService
    {
        public LocalProjectService ProjectService { get; }
        public UserService UserService { get; }
        public PresentCatalogService PresentCatalog { get; }
        public ILogger<SelectedStepInfoService> Logger { get; }
        /// <summary>
        /// Used as a concurrent set; the byte value is ignored. TryAdd returns true only the first
        /// time a key is added, so that call is the one that logs at Warning for the lifetime of
        /// this service instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> failedKeys = new ConcurrentDictionary<string, byte>();

        public SelectedStepInfoService(LocalProjectService projectService, UserService userService, PresentCatalogService presentCatalog, ILogger<SelectedStepInfoService> logger)
        {
            ProjectService = projectService;
            UserService = userService;
            PresentCatalog = presentCatalog;
            Logger = logger;
        }

        /// <summary>Present-Namen + Wert je in den UserSettings eingeblendeter Present am ausgewählten Step.</summary>
        public object GetSelectedStepInfo(string lang)
        {
            // Each early return has the same shape as the full result, with hasData false, so a
            // client can branch on hasData without null checks.
            if (ProjectService?.ClStrip == null)
            {
                return new { success = true, hasData = false, presents = new List<object>() };
            }
            ClStrip clstrip = ProjectService.ClStrip;
            ClStripPos pos = clstrip.GetSelectedPos();
            if (pos == null)
            {
                return new { success = true, hasData = false, presents = new List<object>() };
            }
            MachiningStep step = pos.MachiningStep;
            if (step == null)
            {
                return new { success = true, hasData = false, presents = new List<object>() };
            }
            UserService us = this.UserService;
            if (us == null)
            {
                return new { success = true, hasData = false, presents = new List<object>() };
            }
            var presents = StepInfoPresentKeys.GetDisplayedAccessList(us, ProjectService);
            // Computed once per call and handed to every FormatValue call, so the axis lookup is
            // not repeated for each present.
            var moduloAxes = RotaryReadout.ModuloAxes(ProjectService);
            var info = new List<object>();
            foreach (var entry in presents)
            {
                // A throw while building one row drops only that present from the list (it is not
                // shown as "-"); the other presents are still returned.
                try
                {
                    var key = entry.Key;
                    var access = entry.Value;
                    var present = access.Present;
                    // The unit is blank for percent presents because their value text is already
                    // produced by PercentText.Of.
                    info.Add(new
                    {
                        key,
                        name = PresentCatalog.ResolveName(key, present.Name, lang),
                        shortName = PresentCatalog.ResolveShortName(key, present.ShortName, lang),
                        value = FormatValue(key, access, step, moduloAxes, PresentCatalog.ResolveValueLabels(key, lang), lang),
                        unit = UnitConvertUtil.IsPercent(present.Unit) ? "" : PlainUnitText(present.TailUnitString)
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to get present info for entry: " + ex.Message);
                }
            }
            return new { success = true, hasData = true, presents = info };
        }

        private string FormatValue(string key, PresentAccess access, MachiningStep step, IReadOnlySet<string> moduloAxes, IReadOnlyDictionary<int, string> valueLabels, string lang)
        {
            try
            {
                // Tree-backed keys never call GetValueFunc. A trace error is only logged; "-" is
                // returned only when no leaf id came back. Leaf 3 with a resolved label L gives "3
                // · L", and without a label gives "3".
                if (ProjectService.TryGetStepColorTree(key, out var tree))
                {
                    var trace = ProjectService.ReadStepColorTreeTrace(tree, step);
                    if (trace.Error != null)
                        Logger.Log(failedKeys.TryAdd(key, 0) ? LogLevel.Warning : LogLevel.Debug,
                            "Step present {Key} has no value at step {StepIndex}: {Message}", key, step.StepIndex, trace.Error);
                    if (trace.LeafId is not int leafId) return "-";
                    string id = leafId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string label = PresentCatalogService.ResolveBuiltInTreeText(
                        key, tree.Leaves.FirstOrDefault(l => l.Id == leafId)?.Name, lang);
                    return string.IsNullOrEmpty(label) ? id : $"{id} · {label}";
                }
                // A missing GetValueFunc gives null. ValueLabelOf maps null to no label, so the
                // result ends as "-" at the final return.
                var value = access.GetValueFunc?.Invoke(step);
                // Registered value labels take precedence over the generic numeric formatting.
                if (valueLabels != null)
                {
                    var label = ValueLabelOf(value, valueLabels);
                    if (label != null)
                        return label;
                }
                // NaN is turned into "-" only for the section-height keys; for any other key, NaN
                // continues on to the later branches.
                if (value is double d && double.IsNaN(d) && SectionHeightKeys.Contains(key))
                    return "-";
                // Infinity of a double or a float is passed to PercentText.Of without a unit,
                // ahead of the modulo and percent branches.
                if ((value is double || value is float) && double.IsInfinity(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)))
                    return PercentText.Of(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                // Modulo axes are folded by RotaryReadout.Displayed_deg at the present's printed precision.
                if (value is double ad && RotaryReadout.IsModuloKey(key, moduloAxes))
                    value = RotaryReadout.Displayed_deg(ad, RotaryReadout.FormatDigits(access.Present.DataFormatString));
                // Percent presents display their ratio × 100 with a "%" sign, whatever DataFormatString says.
                if (UnitConvertUtil.IsPercent(access.Present.Unit) && value is double or float or int or long)
                    return PercentText.Of(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture), access.Present.Unit);
                // DataFormatString is placed inside a composite format item: "F3" with 1.23456
                // gives "1.235". The invariant culture keeps '.' as the decimal separator.
                return value != null ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:" + access.Present.DataFormatString + "}", value) : "-";
            }
            catch (Exception ex)
            {
                // This also catches a FormatException caused by a malformed DataFormatString, so a
                // bad format shows "-" instead of failing the row.
                Logger.Log(failedKeys.TryAdd(key, 0) ? LogLevel.Warning : LogLevel.Debug,
                    "Step present {Key} has no value at step {StepIndex}: {Message}", key, step.StepIndex, ex.Message);
                return "-";
            }
        }

        /// <summary>The value's registered display label, or null when it is not a registered
        /// value (the caller then keeps the generic formatting). The value is an enum, an Int32
        /// or an integral double.</summary>
        internal static string ValueLabelOf(object value, IReadOnlyDictionary<int, string> labels)
        {
            // An enum maps to its value as Int32. A double maps only when it is whole and in Int32
            // range: 2.0 becomes 2, while 2.5 or 1e10 gives null. Long, float, null and any other
            // type give null.
            int? cell = value switch
            {
                Enum e => Convert.ToInt32(e, System.Globalization.CultureInfo.InvariantCulture),
                int i => i,
                double d when d == Math.Floor(d) && d is >= int.MinValue and <= int.MaxValue => (int)d,
                _ => null,
            };
            return cell is int c && labels.TryGetValue(c, out var label) ? label : null;
        }

        /// <summary>Unit string with HTML markup (<sup>...</sup>) flattened to plain text ("mm<sup>3</sup>" → "mm³").</summary>
        internal static string PlainUnitText(string unit)
        {
            // Null stays null here; UnitLabel turns it into "".
            if (string.IsNullOrEmpty(unit)) return unit;
            string u = unit
                .Replace("<sup>2</sup>", "²")
                .Replace("<sup>3</sup>", "³")
                .Replace("<sup>o</sup>", "°");
            // After the three known superscripts are replaced, any remaining tag is stripped:
            // "mm<sup>4</sup>" becomes "mm4".
            return System.Text.RegularExpressions.Regex.Replace(u, "<[^>]*>", "");
        }

        /// <summary>The relevant tail unit as shown in its label: its plain symbol (superscripts already flattened).</summary>
        internal static string UnitLabel(PhysicsUnit unit) => PlainUnitText(UnitConvertUtil.ToUnitString(unit)) ?? "";
        /// <summary>The relevant tail unit's display scale.</summary>
        internal static double UnitScale(PhysicsUnit unit) => UnitConvertUtil.DisplayScale(unit);

        /// <summary>Keys whose NaN value is displayed as "-".</summary>
        private static readonly HashSet<string> SectionHeightKeys = new HashSet<string>(new[]
        {
            "StressCriticalHeight_mm",
            "StressOnsetHeight_mm",
        }, StringComparer.Ordinal);
    }
}
