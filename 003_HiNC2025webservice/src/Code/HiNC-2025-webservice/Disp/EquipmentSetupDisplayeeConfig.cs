/*
 * Holds the display settings for an equipment setup view: three rendering modes, a set of
 * show/hide switches and a controller coordinate id. It also converts these settings to and from
 * XML. Reg adds a generator for XName to an XFactory, so elements with that name are rebuilt
 * through the XElement constructor. That constructor reads each known child element and leaves
 * absent ones at their defaults. MakeXmlSource writes every property back as a child element named
 * after the property, so its output can be read again by the same constructor.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using static Hi.NcMech.Solids.Solid;

namespace SyleMex_webservice.Disp;

public class EquipmentSetupDisplayeeConfig : IMakeXmlSource
{
    /// <summary>
    /// Registers Solid's generators first and then this type's, using XFactory.Default when no
    /// factory is passed. Because TryAdd is used, a second registration keeps whichever generator
    /// was added first under XName.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        Hi.NcMech.Solids.Solid.Reg(factory);
        factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => new EquipmentSetupDisplayeeConfig(xml));
    }

    public static string XName => "EquipmentSetupDisplayeeConfig";

    public EquipmentSetupDisplayeeConfig() { }

    /// <summary>
    /// Reads child elements by property name, and a missing element leaves its property at the
    /// initializer value. Enum values are parsed by name, ignoring case, and an unknown name
    /// throws. Booleans go through XmlConvert.ToBoolean, which accepts true, false, 1 or 0 and
    /// throws on anything else. ShowWorkpieceMount and ShowTableMount also accept
    /// ShowWorkpieceBuckle and ShowTableBuckle when the first name is absent.
    /// </summary>
    public EquipmentSetupDisplayeeConfig(XElement src)
    {
        // A null source yields the same defaults as the parameterless constructor.
        if (src == null)
            return;

        src.Element("FixtureRenderingMode")?.Value?.SelfInvoke(v => FixtureRenderingMode = Enum.Parse<RenderingModeEnum>(v, true));
        src.Element("RawGeomRenderingMode")?.Value?.SelfInvoke(v => RawGeomRenderingMode = Enum.Parse<RenderingModeEnum>(v, true));
        src.Element("IdealGeomRenderingMode")?.Value?.SelfInvoke(v => IdealGeomRenderingMode = Enum.Parse<RenderingModeEnum>(v, true));
        src.Element("ShowMachine")?.Value?.SelfInvoke(v => ShowMachine = XmlConvert.ToBoolean(v));
        src.Element("ShowTool")?.Value?.SelfInvoke(v => ShowTool = XmlConvert.ToBoolean(v));
        src.Element("ShowFixtureGeomAnchor")?.Value?.SelfInvoke(v => ShowFixtureGeomAnchor = XmlConvert.ToBoolean(v));
        (src.Element("ShowWorkpieceMount") ?? src.Element("ShowWorkpieceBuckle"))?.Value?.SelfInvoke(v => ShowWorkpieceMount = XmlConvert.ToBoolean(v));
        (src.Element("ShowTableMount") ?? src.Element("ShowTableBuckle"))?.Value?.SelfInvoke(v => ShowTableMount = XmlConvert.ToBoolean(v));
        src.Element("ShowWorkpieceGeomAnchor")?.Value?.SelfInvoke(v => ShowWorkpieceGeomAnchor = XmlConvert.ToBoolean(v));
        src.Element("ShowProgramZeroAnchor")?.Value?.SelfInvoke(v => ShowProgramZeroAnchor = XmlConvert.ToBoolean(v));
        src.Element("ShowMeshedGeom")?.Value?.SelfInvoke(v => ShowMeshedGeom = XmlConvert.ToBoolean(v));
        src.Element("ShowDimensionBar")?.Value?.SelfInvoke(v => ShowDimensionBar = XmlConvert.ToBoolean(v));
        src.Element("ShowControllerCoordinate")?.Value?.SelfInvoke(v => ShowControllerCoordinate = XmlConvert.ToBoolean(v));
        // The id text is copied as it stands, with no check against known coordinate systems.
        src.Element("ControllerCoordinateId")?.Value?.SelfInvoke(v => ControllerCoordinateId = v);
        src.Element("ShowRoleAnchors")?.Value?.SelfInvoke(v => ShowRoleAnchors = XmlConvert.ToBoolean(v));
    }

    /// <summary>
    /// Rendering modes and switches without an initializer start at their zero value (the enum's
    /// zero member or false) until they are set or read from XML.
    /// </summary>
    public RenderingModeEnum FixtureRenderingMode { get; set; }
    public RenderingModeEnum RawGeomRenderingMode { get; set; }
    public RenderingModeEnum IdealGeomRenderingMode { get; set; }
    public bool ShowMachine { get; set; }
    public bool ShowTool { get; set; }
    public bool ShowFixtureGeomAnchor { get; set; } = true;
    /// <summary>
    /// Controls whether workpiece mounting-part anchors (WorkpieceMount role)
    /// are displayed. True by default.
    /// </summary>
    public bool ShowWorkpieceMount { get; set; } = true;
    public bool ShowTableMount { get; set; }
    public bool ShowWorkpieceGeomAnchor { get; set; } = true;
    public bool ShowProgramZeroAnchor { get; set; } = true;
    public bool ShowMeshedGeom { get; set; }
    public bool ShowDimensionBar { get; set; } = true;
    /// <summary>
    /// Controls whether the controller's active coordinate system cross
    /// (e.g. G54, G0) is displayed. True by default.
    /// </summary>
    public bool ShowControllerCoordinate { get; set; } = true;
    /// <summary>
    /// Controller coordinate system identifier to display when
    /// ShowControllerCoordinate is set (e.g. "G54", "G0"). "G54" by default.
    /// </summary>
    public string ControllerCoordinateId { get; set; } = "G54";
    public bool ShowRoleAnchors { get; set; }

    /// <summary>
    /// Enums are written by name and booleans as true or false, both forms that the constructor
    /// parses back. Only the ShowWorkpieceMount and ShowTableMount names are written, never the
    /// Buckle alternatives.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new(XName,
            new XElement(nameof(FixtureRenderingMode), FixtureRenderingMode),
            new XElement(nameof(RawGeomRenderingMode), RawGeomRenderingMode),
            new XElement(nameof(IdealGeomRenderingMode), IdealGeomRenderingMode),
            new XElement(nameof(ShowMachine), ShowMachine),
            new XElement(nameof(ShowTool), ShowTool),
            new XElement(nameof(ShowFixtureGeomAnchor), ShowFixtureGeomAnchor),
            new XElement(nameof(ShowWorkpieceMount), ShowWorkpieceMount),
            new XElement(nameof(ShowTableMount), ShowTableMount),
            new XElement(nameof(ShowWorkpieceGeomAnchor), ShowWorkpieceGeomAnchor),
            new XElement(nameof(ShowProgramZeroAnchor), ShowProgramZeroAnchor),
            new XElement(nameof(ShowMeshedGeom), ShowMeshedGeom),
            new XElement(nameof(ShowDimensionBar), ShowDimensionBar),
            new XElement(nameof(ShowControllerCoordinate), ShowControllerCoordinate),
            new XElement(nameof(ControllerCoordinateId), ControllerCoordinateId),
            new XElement(nameof(ShowRoleAnchors), ShowRoleAnchors)
            );
    }

}
