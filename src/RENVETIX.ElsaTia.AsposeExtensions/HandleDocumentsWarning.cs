/*
 * Implements the Aspose.Words warning callback so that every warning passed to it is ignored.
 */
using Aspose.Words;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
	public class HandleDocumentsWarning : IWarningCallback
	{
		public void Warning(WarningInfo info)
		{
		}
	}   // class HandleDocumentsWarning
}  // namespace RENVETIX.ElsaTia.AsposeExtensions
