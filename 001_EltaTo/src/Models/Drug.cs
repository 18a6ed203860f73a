/*
 * Drug record mapped to JSON with opt-in serialization, so only the five attributed properties
 * map: four under explicit underscore names, and Description under its own name.
 */
using Newtonsoft.Json;

namespace EltaTo.Models
{
	[JsonObject(MemberSerialization.OptIn)]
	public class Drug
	{
		[JsonProperty("Generic_Name")]
		public string Name { get; set; }
		[JsonProperty("Galmerex_Id")]
		public int Id { get; set; }
		[JsonProperty("Brand_Name_Id")]
		public int BrandId { get; set; }
		[JsonProperty("Mtm_Id")]
		public string MtmId { get; set; }
		[JsonProperty]
		public string Description { get; set; }
	}
}
