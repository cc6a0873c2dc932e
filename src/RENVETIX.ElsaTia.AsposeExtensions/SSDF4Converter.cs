/*
 * Turns a transcript, either plain text or a document handled by HtmlConverter, into
 * SSDF4TranscriptionToXML output with timecodes in one of two styles. Each public conversion
 * renders the input to HTML and passes it to Analyze to detect the style and split text from
 * timecodes. It then renders the input again with that style before the analyzer writes its files.
 * Analyze strips markup with regular expressions and picks the style by counting matches.
 */
using System.IO;
using System.Text.RegularExpressions;
using System;
using System.Text;
using Aspose.Words.Drawing;
using Aspose.Words;

using RENVETIX.ElsaTia.AsposeExtensions;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Globalization;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
	public class SSDF4Converter : GarsaNo
	{
		public enum ParserStates
		{
			NOTHINGSTATE,
			TIMECODESTATE,
			STRINGSTATE
		}

		private string outfile;

		private HtmlConverter htmlConverter;

		/// <summary>
		/// Parallel tables indexed by the integer TimestampFormat value: entry 0 matches timecodes
		/// like "#12:34:56-7#" (12 chars, starting '#'), entry 1 matches "[12:34:56]" (10 chars,
		/// starting '[').
		/// </summary>
		private string[] patterns;
		private char[] delimiters;
		private int[] lengths;

		public SSDF4Converter() : base()
		{
			init();
			htmlConverter = new HtmlConverter();
		}

		/// <summary>
		/// The callback goes to both the base class and the inner HtmlConverter, so both report to
		/// the same receiver.
		/// </summary>
		public SSDF4Converter(IConverterCallback callback) : base(callback)
		{
			init();
			htmlConverter = new HtmlConverter(callback);
		}

		private void init()
		{
			outfile = null;
			patterns = new string[2] { @"(#\d\d\:\d\d\:\d\d-\d#)", @"(\[\d\d\:\d\d\:\d\d\])" };
			delimiters = new char[2] { '#', '[' };
			lengths = new int[2] { 12, 10 };
		}


		/// <summary>
		/// The input is converted twice: first with an unknown format so Analyze can detect it,
		/// then again with the detected format so the HTML output is rendered for that format.
		/// </summary>
		public void Convert(string infile, string outfile, TimestampFormat format = TimestampFormat.Unknown)
		{
			RENVETIXPureTextConverter stc = null;
			this.outfile = outfile;
			// Upper-casing makes the .TXT test case-insensitive, so "notes.txt" takes the plain
			// text path.
			string extension = Path.GetExtension(infile).ToUpper();
			// Both passes overwrite this intermediate file, e.g. outfile "talk" gives "talk.html".
			string tempHtmlFile = outfile + ".html";

			if (extension.Equals(".TXT"))
			{
				if (CallbackReceiver != null)
				{
					stc = new RENVETIXPureTextConverter(CallbackReceiver);
				} else
				{
					stc = new RENVETIXPureTextConverter();
				}
				stc.ParseText(infile, tempHtmlFile);
				stc.ProcessResult(tempHtmlFile, "", TimestampFormat.Unknown);
			}
            else
            {
                if ( htmlConverter.Convert(infile, tempHtmlFile, "", ""))
                {
					htmlConverter.ProcessResult(tempHtmlFile, Path.GetDirectoryName(tempHtmlFile), TimestampFormat.Unknown);
                }
            }

			// Analyze may replace format with the detected style, and the second pass below uses
			// that updated value.
			SSDF4TranscriptionToXML transcriptAnalyzer = Analyze(tempHtmlFile, ref format);
			// stc is non-null only for .TXT input, so the second pass uses the same kind of
			// converter as the first.
			if (stc != null)
			{
				stc.ParseText(infile, tempHtmlFile);
				stc.ProcessResult(tempHtmlFile, "", format);
			} else
			{
				if (htmlConverter.Convert(infile, tempHtmlFile, "", ""))
				{
					htmlConverter.ProcessResult(tempHtmlFile, Path.GetDirectoryName(tempHtmlFile), format);
				}
			}
            

			transcriptAnalyzer.DocumentHeader = CreateHeader();
			transcriptAnalyzer.GenerateFiles(outfile);
			transcriptAnalyzer.WriteXML(outfile);

			// The reported URL is outfile with ".xml" appended, e.g. "talk.xml", followed by the
			// COMPLETED status.
			if (CallbackReceiver != null)
			{
				CallbackReceiver.Url(outfile + ".xml");
				CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
			}
		}

        /// <summary>
        /// Same two-pass flow as Convert, but for HTML input only. It writes the HTML straight to
        /// outfile, skips WriteXML and callbacks, and returns the analyzer's millisecond position
        /// pairs.
        /// </summary>
        public List<Tuple<int, int>> ConvertWin(string infile, string outfile, TimestampFormat format = TimestampFormat.Unknown)
        {
            if (htmlConverter.Convert(infile, outfile, "", ""))
            {
                htmlConverter.ProcessResult(outfile, Path.GetDirectoryName(outfile), TimestampFormat.Unknown);
            }

            SSDF4TranscriptionToXML transcriptAnalyzer = Analyze(outfile, ref format);
            if (htmlConverter.Convert(infile, outfile, "", ""))
            {
                htmlConverter.ProcessResult(outfile, Path.GetDirectoryName(outfile), format);
            }


            transcriptAnalyzer.DocumentHeader = CreateHeader();
            transcriptAnalyzer.GenerateFiles(outfile);

			return transcriptAnalyzer.MillisecondsPositions;
        }

		/// <summary>
		/// Strips the HTML down to text and chooses the style only when format is Unknown, writing
		/// the choice back through ref. It then feeds the transcript with text and timecode tokens
		/// in order.
		/// </summary>
		private SSDF4TranscriptionToXML Analyze(string infilePath, ref TimestampFormat format)
		{
			SSDF4TranscriptionToXML transcript = new SSDF4TranscriptionToXML();
			string mediaFileUrl = FindMediaFileUrl(infilePath);
			if (mediaFileUrl != null && mediaFileUrl.Length > 0)
			{
				transcript.MediaFile = mediaFileUrl;
			}

			string resultString = File.ReadAllText(infilePath);

			// Create regular expression for </p>
			Regex regexNewParagraph = new Regex(@"</p>", RegexOptions.IgnoreCase);
			// Paragraph ends and line breaks become \r before the generic tag removal below, which
			// would otherwise drop them with no separator.
			resultString = regexNewParagraph.Replace(resultString, "\r");

			// Create regular expression for <br />
			Regex regexLineBreak = new Regex(@"<br (.*?)>", RegexOptions.IgnoreCase);
			resultString = regexLineBreak.Replace(resultString, "\r");

			// Create regular expression for Remove HEAD
			Regex regexHead = new Regex(@"<head(.*?)/head>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			// Singleline lets .*? span newlines, so the whole head, including its text, is
			// removed.
			resultString = regexHead.Replace(resultString, "");

			// Create regular expression for Remove <>
			Regex regexRemove = new Regex(@"<(.*?)>", RegexOptions.IgnoreCase);
			resultString = regexRemove.Replace(resultString, "");
			while (resultString.Length > 0 && resultString[resultString.Length - 1] == '\r')
			{
				resultString = resultString.Substring(0, resultString.Length - 1);
			}

			if (format == TimestampFormat.Unknown)
			{
				// describing the content of the file
				Regex r1 = new Regex(patterns[(int)TimestampFormat.F4], RegexOptions.IgnoreCase);
				int c1 = 0;
				Regex r2 = new Regex(patterns[(int)TimestampFormat.Descript], RegexOptions.IgnoreCase);
				int c2 = 0;
				// The larger count wins, and any tie with matches goes to Descript, e.g. 3 against
				// 3 picks Descript, while 4 against 3 picks F4.
				c1 = r1.Matches(resultString).Count;
				c2 = r2.Matches(resultString).Count;

				if (c1 == 0 && c2 == 0)
				{
					format = TimestampFormat.Unknown;
				} else if (c1 > c2)
				{
					format = TimestampFormat.F4;
				} else
				{
					format = TimestampFormat.Descript;
				}
			}

			if (format == TimestampFormat.Unknown)
			{
				// we still don't know
				format = TimestampFormat.F4;
			}

			Regex r = new Regex(patterns[(int)format], RegexOptions.IgnoreCase);

			// Each pattern has a capture group, so Split keeps the matched timecodes as tokens
			// between the text pieces.
			string[] tokens = r.Split(resultString);

			// Set once the first text token is handled, so only that token has its leading line
			// breaks stripped.
			bool removeBlanks = false;

			for (int index = 0; index < tokens.Length; ++index)
			{
				string current = tokens[index];

				// A token is a timecode only if it has the style's exact length, its opening
				// delimiter, and colons at positions 3 and 6, e.g. "[12:34:56]"; anything else is
				// added as text.
				if (current.Length == lengths[(int)format])
				{ // format of timestamp?
					if (current[0] == delimiters[(int)format] && current[3] == ':' && current[6] == ':')
					{
						// yep --> add timecode
						transcript.AddTimeCode(current);
					} else
					{
						// nope -> add text
						if (!removeBlanks)
						{
							// remove blanches at the beginning of the transcription, because when we use the timecode format, we get two additional \r\n chars at the beginning
							while (current.Length > 0 && (current[0] == '\r' || current[0] == '\n'))
							{
								current = current.Substring(1, current.Length - 1);
							}
							removeBlanks = true;
						}

						transcript.AddText(current);
					}
				} else
				{
					// nope -> add text
					if (!removeBlanks)
					{
						// remove blanches at the beginning of the transcription, because when we use the timecode format, we get two additional \r\n chars at the beginning
						while (current.Length > 0 && (current[0] == '\r' || current[0] == '\n'))
						{
							current = current.Substring(1, current.Length - 1);
						}
						removeBlanks = true;
					}

					transcript.AddText(current);
				}
			}

			// Timecodes are removed and leading line breaks trimmed, so textLength counts only the
			// transcript text.
			Regex regex = new Regex(patterns[(int)format], RegexOptions.IgnoreCase);
			resultString = regex.Replace(resultString, "");

			while (resultString.Length > 0 && (resultString[0] == '\r' || resultString[0] == '\n'))
			{
				resultString = resultString.Substring(1, resultString.Length - 1);
			}

			// Counts text elements, not chars, so a letter with a combining accent counts once.
			StringInfo si = new StringInfo(resultString);
			int textLength = si.LengthInTextElements;

			transcript.textLength = textLength;
			return transcript;
		}

		private string FindMediaFileUrl(string infilePath)
		{
			StringBuilder sb = new StringBuilder();
			string pattern = "file://";
			bool foundIt = false;
			int state = 0;
			string content = File.ReadAllText(infilePath, Encoding.Default);

			int l = content.Length;
			int pos;
			char c = ' ';
			for (pos = 0; pos < l; ++pos)
			{
				c = content[pos];
				if (!foundIt)
				{
					if (pattern[state] == c)
					{
						++state;
						if (state == pattern.Length)
						{
							foundIt = true;
						}
					} else
					{
						state = 0;
					}
				} else
				{
					// ok we've found the initial pattern, now look for the end --> ','
					if (c == ',')
						break;
					sb.Append(c);
				}
			}

			return sb.ToString();
		}
	}   // class SSDF4Converter
}  // namespace RENVETIX.ElsaTia.AsposeExtensions
