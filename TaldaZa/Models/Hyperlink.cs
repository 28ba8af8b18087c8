/*
 * A named link with its href, stored with no validation.
 */
using System.Diagnostics;


namespace TaldaZa.Models
{
	[DebuggerDisplay(@"\{Hyperlink {Name} Href='{Href}'\}")]
	public sealed class Hyperlink
	{
		public string Name { get; set; }
		public string Href { get; set; }
	}
}
