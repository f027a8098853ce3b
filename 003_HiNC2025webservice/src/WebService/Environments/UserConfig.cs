/*
 * Holds one user's display and behavior preferences and converts them to and from XML. Reg adds a
 * generator to an XFactory that builds an instance from an element named UserConfig through the
 * XElement constructor. MakeXmlSource writes the same child element names that constructor reads
 * back. Each setting is optional on read, and an absent element leaves the property default.
 * GraphicCacheMb is the one setting not kept per instance, as it reads and writes the static
 * CubeTree.DispCacheMb.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Cbtr;
using System.Xml;
using System.Xml.Linq;

namespace SyleMex_webservice.Environments;

/// <summary>
/// Process person specific configration client stores.
/// </summary>
public class UserConfig: IMakeXmlSource
{
    /// <summary>
    /// Registers XFactory producing delegate.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        // A null factory means the generator is registered on XFactory.Default.
        factory ??= XFactory.Default;

        // TryAdd keeps any generator already stored under this name, so repeated calls leave the
        // first registration in place. The lambda uses only the element and the base directory.
        factory.Generators.TryAdd(XName, (XElement xml, string baseDirectory, string relFile, IProgress<Hi.Common.Messages.IMessage>? progress, object?[]? res) =>
        {
            return new UserConfig(xml, baseDirectory);
        });
    }

    public static string XName => nameof(UserConfig);

    public bool ShowPhysicsOptions { get; set; } = true;
    public string LanguageCode { get; set; } = "en";
    public bool EnableFullControl { get; set; } = false;
    public double GraphicCacheLowerLimitMb { get; set; } = 10;
    public double GraphicCacheUpperLimitMb { get; set; } = 1200;
    /// <summary>
    /// Not stored in this object: the value lives in CubeTree.DispCacheMb, so setting it, or
    /// loading XML that has this element, changes the cache size for every user of CubeTree.
    /// </summary>
    public long GraphicCacheMb
    {
        get => CubeTree.DispCacheMb;
        set => CubeTree.DispCacheMb = value;
    }

    public List<string> DisplayedStepPresentKeyList { get; set; } = new List<string>(
        [
            "StepIndex",
            "FileNo",
            "LineNo",
            "FilePath",
            "EndTimecode",
            "LineText",
            "FlagsText",
            "ToolId",
            "SpindleSpeed_rpm",
            "Feedrate_mmdmin",
            "Mrr_mm3ds",
            "AvgAbsTorque_Nm",
        ]);

    public List<string> DisplayedStepVariableKeyList { get; set; } = new List<string>();

    public Disp.EquipmentSetupDisplayeeConfig EquipmentSetupDisplayeeConfig { get; set; } = new Disp.EquipmentSetupDisplayeeConfig();

    public ExecutionDivConfig ExecutionDivConfig { get; set; } = new ExecutionDivConfig();

    public UserConfig()
    {
    }
    public UserConfig(XElement? src, string baseDirectory)
    {
        // A null source leaves every property at its default, the same as the parameterless
        // constructor.
        if (src is null) return;

        // XmlConvert.ToBoolean accepts true, false, 1 or 0 with surrounding whitespace and throws
        // FormatException otherwise, which aborts construction.
        src.Element(nameof(ShowPhysicsOptions))?.Value?.SelfInvoke(v => ShowPhysicsOptions = XmlConvert.ToBoolean(v));
        src.Element(nameof(LanguageCode))?.Value?.SelfInvoke(v => LanguageCode = v);
        src.Element(nameof(EnableFullControl))?.Value?.SelfInvoke(v => EnableFullControl = XmlConvert.ToBoolean(v));

        src.Element(nameof(GraphicCacheLowerLimitMb))?.Value?.SelfInvoke(v => GraphicCacheLowerLimitMb = XmlConvert.ToDouble(v));
        src.Element(nameof(GraphicCacheUpperLimitMb))?.Value?.SelfInvoke(v => GraphicCacheUpperLimitMb = XmlConvert.ToDouble(v));
        src.Element(nameof(GraphicCacheMb))?.Value?.SelfInvoke(v => GraphicCacheMb = XmlConvert.ToInt64(v));

        // Each stored key goes through StepPresentCatalog.CurrentKey, then Distinct drops repeats
        // while keeping first positions, so items A and B that both yield key K leave a single K.
        // A present but empty element yields an empty list and replaces the default keys.
        src.Element(nameof(DisplayedStepPresentKeyList))?.SelfInvoke(ee =>
        {
            DisplayedStepPresentKeyList = ee.Elements("Item").Select(e => e.Value)
            .Select(v => Hi.MachiningSteps.StepPresentCatalog.CurrentKey(v))
            .Distinct().ToList();
        });

        src.Element(nameof(DisplayedStepVariableKeyList))?.SelfInvoke(ee =>
        {
            DisplayedStepVariableKeyList = ee.Elements("Item").Select(e => e.Value).ToList();
        });

        src.Element(nameof(EquipmentSetupDisplayeeConfig))?.SelfInvoke(e =>
        {
            // Accepts two layouts: a nested element named by EquipmentSetupDisplayeeConfig.XName,
            // as MakeXmlSource wraps it, or the wrapper element itself when that child is missing.
            EquipmentSetupDisplayeeConfig = new Disp.EquipmentSetupDisplayeeConfig(e.Element(Disp.EquipmentSetupDisplayeeConfig.XName) ?? e);
        });
        (src.Element(nameof(ExecutionDivConfig)) ?? src.Element("PlayerDivConfig"))?.SelfInvoke(e =>
        {
            // The source is the ExecutionDivConfig element, or a PlayerDivConfig element when the
            // first is absent; with neither present the default instance stays.
            ExecutionDivConfig = new ExecutionDivConfig(e);
        });
    }

    /// <summary>
    /// XElement writes booleans and numbers in XmlConvert form, which the XmlConvert calls in the
    /// constructor parse back. A null EquipmentSetupDisplayeeConfig yields an empty wrapper
    /// element, and a null ExecutionDivConfig is left out because XElement skips null content.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(nameof(UserConfig),
            new XElement(nameof(ShowPhysicsOptions), ShowPhysicsOptions),
            new XElement(nameof(LanguageCode), LanguageCode),
            new XElement(nameof(EnableFullControl), EnableFullControl),
            new XElement(nameof(GraphicCacheLowerLimitMb), GraphicCacheLowerLimitMb),
            new XElement(nameof(GraphicCacheUpperLimitMb), GraphicCacheUpperLimitMb),
            new XElement(nameof(GraphicCacheMb), GraphicCacheMb),

            new XElement(nameof(DisplayedStepPresentKeyList), DisplayedStepPresentKeyList.Select(v => new XElement("Item", v))),
            new XElement(nameof(DisplayedStepVariableKeyList), DisplayedStepVariableKeyList.Select(v => new XElement("Item", v))),

            new XElement(nameof(EquipmentSetupDisplayeeConfig), EquipmentSetupDisplayeeConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
            ExecutionDivConfig?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)
            );
    }
}
