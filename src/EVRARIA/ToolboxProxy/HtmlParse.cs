using System;
using System.IO;
using System.Collections;
using HtmlAgilityPack;
using Com.HP.App.HPTools.HPDebug;

namespace Com.HP.EVRARIA.ToolboxProxy
{
	/// <summary>
	/// Description of HtmlParse: Parsers html file for links and images using HtmlAgility
	/// </summary>
	public class HtmlParse
	{
        // Constants
        private const string HTTP = "http:";
        private const string HTTPS = "https:";

		// variables
        private ArrayList _links;
        private ArrayList _references;
        private HtmlDocument _doc;

        /// <summary>
        /// Initialize Links colection from file
        /// </summary>
        /// <param name="filename"></param>
		public HtmlParse(string filename)
		{
            // Any failure is only logged, so callers always get non-null Links and References,
            // which may be empty or only partly filled.
            try
            {
                _links = new ArrayList();
                _references = new ArrayList();

                // load the input file
                HtmlWeb htmlWeb = new HtmlWeb();

                // A missing file leaves both collections empty rather than throwing.
                if (System.IO.File.Exists(filename))
                {
                    _doc = htmlWeb.Load(filename);

                    // GetLinks, GetWindowOpenLinks and GetJavascriptImagesAndHrefs fill Links,
                    // while GetReferences and the anchor part of the script scan fill References;
                    // every add is skipped when the value is already present.
                    GetLinks();

                    GetReferences();

                    GetWindowOpenLinks();

                    GetJavascriptImagesAndHrefs();
                }
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("Unknown Exception thrown while loading File : {0} :ERROR : {1} ", VerbosityLevel.Error, filename, e.Message);
            }
		}

		~HtmlParse()
		{
		}

        /// <summary>
        /// get Links from file
        /// </summary>
		public ArrayList Links
		{
            get { return _links; }
		}

        /// <summary>
        /// get References found in Links
        /// </summary>
        public ArrayList References
        {
            get { return _references; }
        }

        private void GetLinks()
        {
            HtmlNodeCollection nodes = _doc.DocumentNode.SelectNodes("//*[@background or @lowsrc or @src or @href]");
            // exit if none found
            if (nodes == null)
            {
                DebugOutput.WriteLine("No links found", VerbosityLevel.Verbose);
                return;
            }

            DebugOutput.WriteLine("{0} links found", VerbosityLevel.Verbose, nodes.Count);

            // iterate through each src/href in the html file and put it into the links collection...
            foreach (HtmlNode node in nodes)
            {
                // href is accepted only on link elements, so anchor targets reach Links only
                // through GetReferences, which puts them in References.
                ParseLink(node, "background");
                ParseLink(node, "href");
                ParseLink(node, "src");
                ParseLink(node, "lowsrc");
            }
        }

        private void GetReferences()
        {
            // Only anchors are considered here; an href holding http: or https: anywhere is
            // treated as external and skipped.
            HtmlNodeCollection nodes = _doc.DocumentNode.SelectNodes("//a[@href]");
            // exit if none found
            if (nodes == null)
            {
                DebugOutput.WriteLine("No References found", VerbosityLevel.Verbose);
                return;
            }

            DebugOutput.WriteLine("{0} References found", VerbosityLevel.Verbose, nodes.Count);

            Int32 indexOfStart;
            Int32 indexOfEnd;

            // iterate through each href
            foreach (HtmlNode node in nodes)
            {
                //find what is in href attribute
                //this is what we need to parse and find references
                string referenceString = node.Attributes["href"].Value;

                //validate href attribute
                if ((!referenceString.Contains(HTTP)) && (!referenceString.Contains(HTTPS)))
                {
                    if (referenceString.Contains("javascript"))
                    {
                        //check for integer parameters should be found between parenthesis ()
                        indexOfStart = referenceString.IndexOf("(");

                        // After the increment a missing "(" gives 0, which the > 0 test below
                        // rejects.
                        indexOfStart++;

                        indexOfEnd = referenceString.IndexOf(")");

                        indexOfEnd--;

                        // For "javascript:go('a.html')" start is 14 and end is 21, so the eight
                        // characters 'a.html' are taken and the quotes then removed, leaving
                        // a.html.
                        if ((indexOfStart > 0) && (indexOfEnd >= indexOfStart - 1))
                        {
                            referenceString = referenceString.Substring(indexOfStart, indexOfEnd - indexOfStart + 1);

                            //check if there is any javascript appendend at the end, i.e extremeServCert.html?filename='
                            if (referenceString.Contains("'"))
                            {
                                referenceString = referenceString.Replace("'", "");
                            }
                        }
                    }

                    // A javascript href without usable parentheses is still added whole.
                    if (!_references.Contains(referenceString))
                    {
                        _references.Add(referenceString);
                    }
                }
            }
        }

        private void ParseLink(HtmlNode node, string name)
        {
            HtmlAttribute attr = node.Attributes[name];

            // return if nothing found
            if (attr == null)
            {
                return;
            }

            // return if this is not a link or script
            // the href property has so many other matches, ignore it unless it is a link node
            // for example the canonical server will ignore the default anchor href property
            if (name == "href" && node.Name != "link")
            {
                return;
            }

            // Grab the file
            if (!_links.Contains(attr.Value))
            {
                _links.Add(attr.Value);
            }
        }

        private void GetWindowOpenLinks()
        {
            // Selects elements that have an input child; an input at the top of this set is read
            // directly, otherwise each child's onclick is checked.
            HtmlNodeCollection nodes = _doc.DocumentNode.SelectNodes("//*[input]");

            // exit if none found
            if (nodes == null)
            {
                return;
            }

            foreach (HtmlNode node in nodes)
            {
                if (node.Name == "input")
                {
                    ParseInput(node, "onclick");
                }
                else
                {
                    foreach (HtmlNode child in node.ChildNodes)
                    {
                        ParseInput(child, "onclick");
                    }
                }
            }
        }

        private void ParseInput(HtmlNode node, string name)
        {
            HtmlAttribute attr = node.Attributes[name];

            // return if nothing found
            if (attr == null)
            {
                return;
            }

            string str = attr.Value;

            DebugOutput.WriteLine("ParseInput : {0} : {1}", VerbosityLevel.Verbose, attr.Name, attr.Value);

            if (str.Contains(".html"))
            {
                // With no quote, IndexOf gives -1 and the +1 makes the start 0, so the -1 check
                // below can never fire.
                int indexOfStart = str.IndexOf("'") + 1;

                int indexOfEnd = str.LastIndexOf("'");

                if (indexOfStart == -1)
                {
                    indexOfStart = 0;
                }

                // With no quote, or only one, the value runs to the end.
                if (indexOfEnd < indexOfStart)
                {
                    indexOfEnd = str.Length;
                }

                // For "window.open('help.html')" start is 13 and end is 22, so Count is 9 and
                // help.html is taken.
                int Count = indexOfEnd - indexOfStart;

                string strTemp = str.Substring(indexOfStart, Count);

                if (strTemp.Length > 0)
                {
                    if (!_links.Contains(strTemp))
                    {
                        _links.Add(strTemp);
                    }
                }
            }
        }

        private void GetJavascriptImagesAndHrefs()
        {
            // Search in javascript for dynamic link creation assuming that is does not contain src or href or background or lowsrc strings.
            HtmlNodeCollection nodes = _doc.DocumentNode.SelectNodes("//script | //SCRIPT");
            // The XPath lists both spellings of the tag name, one in lowercase and one in
            // uppercase.
            if (nodes == null)
            {
                DebugOutput.WriteLine("No JavascriptRefs found", VerbosityLevel.Verbose);
                return;
            }

            DebugOutput.WriteLine("{0} JavascriptRefs found", VerbosityLevel.Verbose, nodes.Count);

            foreach (HtmlNode node in nodes)
            {
                // Cannot assume that all scripts have child nodes
                if (node.HasChildNodes)
                {
                    foreach (HtmlNode childnode in node.ChildNodes)
                    {
                        ////check if innerhtml from childnode contains text    
                        string testChildHtml = childnode.InnerHtml;
                        Int32 innerHtmlLength = testChildHtml.Length;
                        
                        if (innerHtmlLength > 0)
                        {
                            //check if any images or references are specified in innerhtml
                            string tempHtml = testChildHtml;
                            
                            string imgTag = "<img src=";
                            // Each pass cuts the text just past the match, so the loop ends once
                            // no "<img src=" remains.
                            while (tempHtml.Contains(imgTag))
                            {
                                int idxImg = tempHtml.IndexOf(imgTag);
                                idxImg = idxImg + imgTag.Length;
                                
                                tempHtml = tempHtml.Substring(idxImg);

                                string tempImgFilename = string.Empty;

                                // non-standard image tag format
                                if (tempHtml.StartsWith("\""))
                                {
                                    // TrimStart drops every leading quote, not only one.
                                    tempHtml = tempHtml.TrimStart("\"".ToCharArray());

                                    // find following " and grab prior string
                                    int idxQt = tempHtml.IndexOf("\"");
                                    if (idxQt != -1)
                                    {
                                        tempImgFilename = tempHtml.Substring(0, idxQt);
                                    }
                                }
                                else
                                {
                                    // standard image tag format '<img src="/PrebootApp/images/tab3down.gif">'
                                    int idxSp = tempHtml.IndexOfAny(" >".ToCharArray());
                                    if (idxSp != -1)
                                    {
                                        tempImgFilename = tempHtml.Substring(0, idxSp);
                                        if (tempImgFilename.Contains("\""))
                                        {
                                            // remove quotes embeded and extraneous char ('>') added to image path
                                            tempImgFilename = tempImgFilename.Replace("\"", "");
                                        }                           
                                    }
                                }

                                if (tempImgFilename.Length > 0 && !_links.Contains(tempImgFilename))
                                {
                                    // add to images/links array
                                    _links.Add(tempImgFilename);
                                }
                            }
                            
                            tempHtml = testChildHtml;
                            // Looks for an escaped quote inside script string literals, as in "<a
                            // href=\"x.html\">"; the backslash is part of the tag searched for.
                            string refTag = "<a href=\\";
                            while (tempHtml.Contains(refTag))
                            {
                                int idxRef = tempHtml.IndexOf(refTag);
                                idxRef = idxRef + refTag.Length;
                                
                                tempHtml = tempHtml.Substring(idxRef);

                                string tempRefFilename = string.Empty;
                                
                                // non-standard reference tag
                                if (tempHtml.StartsWith("\""))
                                {
                                    tempHtml = tempHtml.TrimStart("\"".ToCharArray());
                                    
                                    // find following " and grab prior string
                                    int idxQt = tempHtml.IndexOf("\"");
                                    if (idxQt != -1)
                                    {
                                        tempRefFilename = tempHtml.Substring(0, idxQt);
                                    }
                                    
                                    // For a value like x.html\, the escape backslash before the
                                    // closing quote is trimmed off.
                                    if (tempRefFilename.EndsWith("\\"))
                                    {
                                        // trim trailing '\' char
                                        tempRefFilename = tempRefFilename.TrimEnd('\\');
                                    }
                                }
                                else
                                {
                                    // standard reference tag '<a href="/PrebootApp/images/tab3down.gif">'
                                    int idxSp = tempHtml.IndexOfAny(" >".ToCharArray());
                                        
                                    if (idxSp != -1)
                                    {
                                        tempRefFilename = tempHtml.Substring(0, idxSp);
                                        
                                        if (tempRefFilename.Contains("\""))
                                        {
                                            // remove quotes embeded and extraneous char ('>') added to image path
                                            tempRefFilename = tempRefFilename.Replace("\"", "");
                                        }
                                    }
                                }

                                // Anchors found in scripts go to References, not Links, as with
                                // GetReferences.
                                if (tempRefFilename.Length > 0 && !_references.Contains(tempRefFilename))
                                {
                                    // add to images/references array
                                    _references.Add(tempRefFilename);
                                }
                             }
                        }
                    }
                }
            }
        }
	}
}
