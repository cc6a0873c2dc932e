/*
 * Static console and logging helpers for the Aspose conversion code. PrintFontDirs lists the font
 * folders a fresh FontSettings searches, and WriteExceptionData appends an exception dump to a
 * fixed log file.
 */
using System;
using Aspose.Words;
using RENVETIX.ElsaTia.AsposeExtensions;
using Aspose.Words.Fonts;
using System.Text;
using System.Collections;
using System.IO;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
	public static class Helper
	{
		static Helper()
		{
		}

		public static void PrintFontDirs()
		{
			ArrayList folderFontsources = new ArrayList(new FontSettings().GetFontsSources());
			Console.WriteLine("I am looking for fonts at: ");
			// The cast to FolderFontSource happens only after the type check, so other kinds of
			// font source are skipped instead of failing the cast.
			foreach (FontSourceBase fsb in folderFontsources)
			{
				if (fsb.Type == FontSourceType.FontsFolder)
				{
					Console.WriteLine(((FolderFontSource)fsb).FolderPath);
				}
			}
		}

		public static void WriteExceptionData(Exception e, string infile, string outdir, string logpath)
		{
			// A logpath shorter than two characters, including an empty one, turns logging off
			// entirely.
			if (logpath.Length > 1)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("----------- exception occured ---------------\n");
				sb.Append("Filename: "); sb.Append(infile); sb.Append("\n");
				sb.Append(DateTime.Now.ToString()); sb.Append("\n");
				sb.Append("type: "); sb.Append(e.GetType()); sb.Append("\n");
				sb.Append("saying:"); sb.Append(e.Message); sb.Append("\n");
				sb.Append("source:"); sb.Append(e.Source); sb.Append("\n");
				sb.Append("innerexception:["); sb.Append(e.InnerException); sb.Append("]\n\n");
				sb.Append("stacktrace:["); sb.Append(e.StackTrace); sb.Append("]\n");
				sb.Append("throwing method:"); sb.Append(e.TargetSite); sb.Append("\n");
				sb.Append("data ["); sb.Append(e.Data); sb.Append("]\n");
				// Keys and values are written in two separate passes, so a key is not printed next
				// to its value.
				foreach (object key in e.Data.Keys)
				{
					sb.Append("data key of the Dictionary Item is:"); sb.Append(key.ToString()); sb.Append("\n");
				}
				foreach (object value in e.Data.Values)
				{
					sb.Append("data Value of the Dictionary Item is:"); sb.Append(value.ToString()); sb.Append("\n");
				}
				// Appends rather than overwrites, so repeated failures build up in
				// ElsaTiaRTFConverterException.log under logpath.
				File.AppendAllText(logpath + "/ElsaTiaRTFConverterException.log", sb.ToString());
				sb.Clear();
			}
		}
	}
}
