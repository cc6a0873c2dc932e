using System;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Text;
using System.IO;

namespace RENVETIX.ElsaTia.AsposeExtensions
{

    /// <summary>
    /// Transcript as an ordered list of &lt;timecode, text&gt; pairs. Each entry holds text, a
    /// timecode, or both.
    /// </summary>
    public class SSDF4Transcription
    {
        public string DocumentHeader;
        public string MediaFile;
        public List<Tuple<string, string>> TimeCodes;

        public SSDF4Transcription()
        {
            Init();
        }

        protected void Init()
        {
            MediaFile = null;
            TimeCodes = new List<Tuple<string, string>>();
        }

        /// <summary>
        /// A timecode attaches to the latest entry and replaces any timecode it held, so it marks
        /// the end of the text before it. If there are no entries yet, it starts the list with no
        /// text.
        /// </summary>
        public void AddTimeCode(string timeCode)
        {
            if (TimeCodes.Count > 0)
            {
                int idx = TimeCodes.Count - 1;
                Tuple<string, string> oldEntry = TimeCodes[idx];
                TimeCodes[idx] = Tuple.Create(timeCode, oldEntry.Item2);
            }
            else
                TimeCodes.Add(Tuple.Create(timeCode, (string)null));
        }

        public void AddText(string text)
        {
            TimeCodes.Add(Tuple.Create((string)null, text));
        }
    }


    // XMLDocument: The generated XML Document
    //
	// Timecodes hold the tuples <timecode, position in text>
	// Milliseconds hold the above but converted to milliseconds <position in ms, position in text>
  
    public class SSDF4TranscriptionToXML : SSDF4Transcription
    {
        public string XMLDocument;

        /// <summary>
        /// Must be set before GenerateFiles, because every text position is capped at it.
        /// </summary>
        public int textLength;
        public List<Tuple<string, int>> TimeCodesPositions;
        public List<Tuple<int, int>> MillisecondsPositions;
        private int lastMilliseconds;
        
        public SSDF4TranscriptionToXML()
        {
            Init();
        }

        /// <summary>
        /// Builds XMLDocument only; WriteXML or Export writes it. Within one entry the text is
        /// counted before the timecode, so the timecode gets the position after its text.
        /// </summary>
        public void GenerateFiles(string filename)
        {
            TimeCodesPositions = new List<Tuple<string,int>>();
            MillisecondsPositions = new List<Tuple<int,int>>();
            lastMilliseconds = -1;
            
            StringBuilder XML = new StringBuilder();
            XML.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<ADoc>\n");
            if (MediaFile != null)
            {
                XML.Append("<mediaFile>");
                // URL encoding also turns characters like < and & into %-escapes, so the element
                // content stays well-formed XML.
                XML.Append(WebUtility.UrlEncode(MediaFile));
                XML.Append("</mediaFile>\n");
            }

			// only the first part of the name, 
			// the .xml and .html will be attached
            XML.Append("<textFile>");
            XML.Append(WebUtility.UrlEncode(filename + ".html"));
            XML.Append("</textFile>\n");
            
			// textposition, the position in the file, expanded by all the \n\r etc.
			// we need the real length in characters of the text after a timestamp
			// this must necessarily be computed from the html
			//   (whereas the text was first extracted from the docx and then transferred to html)
			int position = 0;
            foreach (Tuple<string, string> mediaTextPair in TimeCodes)
            {
				// is text
                if (mediaTextPair.Item2 != null)
                {
					// after regex the text piece is expanded to html by the browser
					// problem: one character might be > UTF16, 
					// in this case the original text is wrong
					StringInfo origs = new StringInfo(mediaTextPair.Item2);
					
                    if (position == 0 && mediaTextPair.Item2.StartsWith("\r"))
                        position = -1;
						
                    position += origs.LengthInTextElements;
                    if (position >= textLength)
                        position = textLength;
							
					// count the chars >= UTF16
					int doubleSignCount = 0;
					for (int i = 0; i < mediaTextPair.Item2.Length; i++)
					{
						if (Char.ConvertToUtf32(mediaTextPair.Item2, i) > 0xFFFF) {
							i++;
							doubleSignCount++;
						}
					}
					
					var enumerator = StringInfo.GetTextElementEnumerator(mediaTextPair.Item2);
					int realLength = 0;
			        while (enumerator.MoveNext())
			        {
			        	string textElement = enumerator.GetTextElement();
			        	realLength += textElement.Length;
			        }
					
					// and add the code units that a character beyond one UTF-16 unit takes more
					position += realLength - origs.LengthInTextElements;
					
                }
				// is timecode
                if (mediaTextPair.Item1 != null)
                {
                    int ms = GetMilliseconds(mediaTextPair.Item1);
					// prevent overlapping timecodes
					// timecodes starting later must have a position later than the ones before
                    if (ms > lastMilliseconds)
                    {
						// check the very first timecode
						// if not 0, send one with textpos=0
                        if (lastMilliseconds == -1 && ms > 0)
                        {
                            XML.Append("<timeCode time='0' textposition='0'/>");                
                        }
                        lastMilliseconds = ms;
                        XML.Append("<timeCode time='");
                        XML.Append(ms);
                        XML.Append("' textposition='");
                        XML.Append(position);
                        XML.Append("'/>");    
                        TimeCodesPositions.Add(Tuple.Create(mediaTextPair.Item1, position));
                        MillisecondsPositions.Add(Tuple.Create(GetMilliseconds(mediaTextPair.Item1), position));    
                    }
                }
            }
            XML.Append("</ADoc>");
            XMLDocument = XML.ToString();
            
            
        }

        public void WriteXML(string filename)
        {
            // Writes the XML built by the last GenerateFiles call.
            File.WriteAllText(filename + ".xml", XMLDocument);
        }


		// write xml file
        // The position of the mp3 file isn't changed
        public void Export(string filename)
        {
            GenerateFiles(filename);
            File.WriteAllText(filename + ".xml", XMLDocument);
        }

        /// <summary>
        /// Reads fixed positions after one leading character: hours at 1-2, minutes at 4-5, seconds
        /// at 7-8. If the stamp is longer than 10 characters, one tenths digit is read at 10. For
        /// example, hours 00, minutes 01, seconds 05 and tenth 3 give 65 * 1000 + 300 = 65300.
        /// Shorter strings or non-digits at these places throw.
        /// </summary>
        private int GetMilliseconds(string timestamp)
        {
            int fraction = 0;
            int hh = int.Parse(timestamp.Substring(1,2));
            int mm = int.Parse(timestamp.Substring(4, 2));
            int ss = int.Parse(timestamp.Substring(7, 2));
            if (timestamp.Length > 10)
                fraction = int.Parse(timestamp.Substring(10, 1));
            int result = ((ss + (mm * 60) + (hh * 3600)) * 1000) + (fraction * 100);			
            return result;
        }






    }
	
	
	
	
	
}
