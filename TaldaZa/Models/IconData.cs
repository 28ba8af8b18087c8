/*
 * Two image records, ImageData and IconData, each with an id, name, description and raw bytes.
 * IconData also carries a Type and has an internal constructor and internal setters, so outside
 * code can read icons but not create or change them.
 */
using Newtonsoft.Json;
using System.Diagnostics;


namespace TaldaZa.Models
{
	[DebuggerDisplay(@"\{ImageData '{Name}' Id:{Id}\}")]
	internal sealed class ImageData
	{
		[JsonProperty]
		public int Id { get; internal set; }
		public string Name { get; set; }
		public string Desc { get; set; }
		public byte[] Data { get; set; }
	}


	[DebuggerDisplay(@"\{IconData '{Name}' Id:{Id}\}")]
	public sealed class IconData
	{
		internal IconData() { }

		[JsonProperty]
		public int Id { get; internal set; }

		/// <summary>
		/// Member.IconValue saves an icon as this Type minus 256.
		/// </summary>
		[JsonProperty]
		public int Type { get; internal set; }

		[JsonProperty]
		public string Name { get; internal set; }

		[JsonProperty]
		public string Desc { get; internal set; }

		[JsonProperty]
		public byte[] Data { get; internal set; }
	}
}
