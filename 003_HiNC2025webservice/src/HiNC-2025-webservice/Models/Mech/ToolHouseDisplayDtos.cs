/*
 * Declares a request model that holds only nullable properties and no logic, so any of its fields
 * may be left out of a request.
 */
namespace SyleMex_webservice.Mech
{
	public class ObservationDto
	{
		public string? Reference { get; set; }
		public double? RelativeHeight_mm { get; set; }
		public string[]? Channels { get; set; }
		public double? MzChannelLead_ms { get; set; }
		public string? SmartHolderId { get; set; }
		public double? HolderZeroAzimuth_deg { get; set; }
		public bool? ClearHolderZeroAzimuth { get; set; }
	}
}
