using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using Com.HP.App.HPTools.HPDebug;

namespace Com.HP.EVRARIA.ToolboxProxy
{
	/// <summary>
	/// Description of CssParse: parse a css file for images
	/// </summary>
	public class CssParse
	{
        private ArrayList _images;

        /// <summary>
        /// Initialize Images colection from file
        /// </summary>
        /// <param name="filename"></param>
        public CssParse(string filename)
		{
			_images = new ArrayList();

            // read file into variable
            string csstemp = String.Empty;
            // The whole stylesheet is read at once; a missing or unreadable file throws out of the
            // constructor.
            using (System.IO.StreamReader file = new System.IO.StreamReader(filename))
            {
                csstemp = file.ReadToEnd();
            }

            // Begin parsing the css file
            string tempstr;
            // Any run of word characters, slashes, colons and dots that ends in one of these four
            // extensions counts as an image, whether it sits in url() or not; the match is
            // case-insensitive.
            Regex regex = new Regex(@"[\w/:.]+\.(?:jpg|bmp|gif|png)",  RegexOptions.IgnoreCase );
            MatchCollection image_matches = regex.Matches(csstemp);

            foreach(Match m in image_matches)
            {
                tempstr = m.Value;
                // Duplicates are dropped by ordinal string comparison, so "a.GIF" and "a.gif" are
                // both kept.
                if (!_images.Contains(tempstr))
                {
                    DebugOutput.WriteLine("CssParse : adding img : {0}", VerbosityLevel.Verbose, tempstr );
                    _images.Add(tempstr);
                }
            }
		}

		~CssParse()
		{
		}

        public ArrayList Images
		{
            get { return _images; }
		}
	}
}
