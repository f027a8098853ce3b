using System;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace SyleMex_webservice.Environments;

/// <summary>
/// 실행 화면(Execution)에 표시할 DIV들의
/// 활성화 여부를 정의하는 설정 객체
/// 
/// 또한 <ExecutionDivConfig.xml> 파일은 다음과 같다 :
/// 
///    <ExecutionDivConfig>
///      <ForceCycleLineDiv> 'true' | 'false' </ForceCycleLineDiv> 
///      <SimSpindleMomentCycleLineDiv> 'true' | 'false' </SimSpindleMomentCycleLineDiv>
///      <SensorSpindleMomentCycleLineDiv> 'true' | 'false' </SensorSpindleMomentCycleLineDiv>
///      <DynamometerForceCycleLineDiv> 'true' | 'false' </DynamometerForceCycleLineDiv>
///      
///      <EnableStepDiv> 'true' | 'false' </EnableStepDiv>
///      <SessionInfo> 'true' | 'false' </SessionInfo>
///      <EnableDetailDiv0> 'true' | 'false' </EnableDetailDiv0>
///   
///    </ExecutionDivConfig>    
/// </summary>
public class ExecutionDivConfig : IMakeXmlSource
{
    #region profile
    public static void
    Reg( XFactory factory = default )
    {
        // A null factory, which is also the parameter default, falls back to XFactory.Default.
        if ( factory == null ) {
            factory = XFactory.Default;
        }

        // TryAdd keeps any generator already registered under this name, so calling Reg again
        // neither replaces nor duplicates it.
        factory.Generators.TryAdd( XName, ( xml, baseDirectory, relFile, progress, res ) => {
            return new ExecutionDivConfig( xml );
        } );
    }

    /// <summary>
    /// This name is both the generator key and the root element written by MakeXmlSource, so
    /// renaming the class changes the stored format.
    /// </summary>
    public static string XName => nameof( ExecutionDivConfig );

    /// <summary>
    /// Step 실행 상황을 보여주는 Info Div활성화 여부
    /// </summary>
    public Boolean EnableStepDiv { get; set; } = true;

    /// <summary>
    /// 실행 상태, 알람 등의 정보
    /// </summary>
    public Boolean SessionInfo { get; set; } = true;

    /// <summary>
    /// 기본 생성자
    /// </summary>
    public ExecutionDivConfig() {
    }

    /// <summary>
    /// XML로 역직렬화
    /// </summary>
    public ExecutionDivConfig( XElement src )
    {
        // A null source leaves every flag at its initializer value.
        if ( src == null )
            return;
        // A missing element keeps the default; a present one must hold an XML boolean such as
        // true, false, 1 or 0, otherwise XmlConvert.ToBoolean throws.
        src.Element( "ForceCycleLineDiv" )?.Value?.SelfInvoke( v => ForceCycleLineDiv = XmlConvert.ToBoolean( v ) );
        src.Element( "SimSpindleMomentCycleLineDiv" )?.Value?.SelfInvoke( v => SimSpindleMomentCycleLineDiv = XmlConvert.ToBoolean( v ) );
        src.Element( "SensorSpindleMomentCycleLineDiv" )?.Value?.SelfInvoke( v => SensorSpindleMomentCycleLineDiv = XmlConvert.ToBoolean( v ) );
        src.Element( "DynamometerForceCycleLineDiv" )?.Value?.SelfInvoke( v => DynamometerForceCycleLineDiv = XmlConvert.ToBoolean( v ) );

        src.Element( "EnableStepDiv" )?.Value?.SelfInvoke( v => EnableStepDiv = XmlConvert.ToBoolean( v ) );
        src.Element( "SessionInfo" )?.Value?.SelfInvoke( v => SessionInfo = XmlConvert.ToBoolean( v ) );

        src.Element( "EnableDetailDiv0" )?.Value?.SelfInvoke( v => EnableDetailDiv0 = XmlConvert.ToBoolean( v ) );
    }

    #endregion
    #region implementations
    /// <summary>
    /// Boolean content is written as lowercase true or false, which the XElement constructor reads
    /// back unchanged.
    /// </summary>
    public XElement MakeXmlSource( String baseDirectory, String relFile, Boolean exhibitionOnly )
    => new XElement( XName,
            new XElement( "ForceCycleLineDiv", ForceCycleLineDiv ),
            new XElement( "SimSpindleMomentCycleLineDiv", SimSpindleMomentCycleLineDiv ),
            new XElement( "SensorSpindleMomentCycleLineDiv", SensorSpindleMomentCycleLineDiv ),
            new XElement( "DynamometerForceCycleLineDiv", DynamometerForceCycleLineDiv ),
            new XElement( "EnableStepDiv", EnableStepDiv ),
            new XElement( "SessionInfo", SessionInfo ),
            new XElement( "EnableDetailDiv0", EnableDetailDiv0 )
    );
    #endregion

    /// <summary>
    /// 절삭 구간 y : CycleLine Chart - 절삭력 그래프 지표 DIV 활성화 여부
    /// </summary>
    public bool ForceCycleLineDiv
    {
        // Chart DIVs default to hidden, while EnableStepDiv and SessionInfo default to shown.
        get; set;
    } = false;

    /// <summary>
    /// 절삭 구간 y : CycleLine Chart - 주축 토크 그래프 지표 DIV 활성화 여부
    /// </summary>
    public bool SimSpindleMomentCycleLineDiv
    {
        get; set;
    } = false;

    /// <summary>
    /// 절삭 구간 y : CycleLine Chart - 주축 부하 그래프 지표 DIV 활성화 여부
    /// </summary>
    public bool SensorSpindleMomentCycleLineDiv
    {
        get; set;
    } = false;

    /// <summary>
    /// 절삭 구간 y : CycleLine Chart - 측정된 절삭력 dynamometer 그래프 지표 DIV 활성화 여부
    /// </summary>
    public bool DynamometerForceCycleLineDiv
    {
        get; set;
    } = false;

    /// <summary>
    /// Step 실행 상황을 보여주는 Info Div - 세부정보 활성화 여부 
    /// </summary>
    public bool EnableDetailDiv0
    {
        get; set;
    } = false;

}
