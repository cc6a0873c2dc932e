/*
 * Derives a converter from GarsaNo, adding only a parameterless constructor.
 */
using HtmlAgilityPack;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
	public class EverNoteConverter : GarsaNo
	{


		public EverNoteConverter() : base()
		{
		}
	} // eofc
} // eofn
