/*
 * Serves a device's web pages to a view by downloading each requested page into a local cache
 * folder, rewriting it and returning the cached path. GetWebPageFromUrl is the main entry: it
 * turns a view URL or cached path into a device request, then sends posts to PostRequest and gets
 * to GetRequest. Downloaded pages go through Convert2LocalReferences, ParseWebPages (which follows
 * links recursively) and Convert2FinalReferences, in that order. The steps share the lists of
 * retrieved and parsed files, a uri-to-file map for html pages, an error table and a stored
 * password. The constructor runs Initialize, which fixes the cache folder and creates the refresh
 * timer. The object manager that carries the HTTP traffic must exist before any request;
 * GetRequest creates it on demand.
 */
namespace Com.HP.EVRARIA.ToolboxProxy
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Xml;

	using Com.HP.App.HPTools;
	using Com.HP.App.HPToolkit;
	using Com.HP.App.HPTools.HPDebug;
	using Com.HP.App.HPToolkit.HPDevice;
	using Com.HP.EVRARIA.ToolboxProxyLib;
	using HPServiceCommunicator;
	using Com.HP.HPXML;
	using Com.HP.HPXML.DD;
	using Com.HP.HPXML.DD.LEDMObjects;

	/// <summary>
	/// Implements IToolboxProxyExeSide; ForceRefresh is the one member placed in that interface's
	/// region.
	/// </summary>
	public class ToolboxProxyPresenter : IToolboxProxyExeSide 
	{
		// names of directories to store the cached files
		private const string PROXYDIR = "HP\\HPEWSProxy\\";
		// key mark for partial or absolute URL reference
		private const string HTTP = "http:";
		/// <summary>
		/// HTTP and HTTPS mark absolute URLs, which GetWebPageFromUrl hands back to the browser and
		/// ParseWebPages does not map.
		/// </summary>
		private const string HTTPS = "https:";
		/// <summary>
		/// Prefix of device-relative paths. Convert2LocalReferences strips it from cached html;
		/// MassageURI and GetURIfromFilename put it back to rebuild device requests.
		/// </summary>
		private const string HPDEVICE = "/hp/device/";
		/// <summary>
		/// Backslash form of HPDEVICE, stripped by GetFileNameFromURI when a path arrives with
		/// Windows separators.
		/// </summary>
		private const string HPDEVICEALT = "\\hp\\device\\";

		/// <summary>
		/// Fallback start page when no product defaults file supplies one; its "&amp;amp;" becomes
		/// "-" in the cache file name.
		/// </summary>
		private const string INITIAL_PAGE_REQUEST = "info_deviceStatus.html?tab=Status&amp;menu=DevStatus";
		/// <summary>
		/// Convert2LocalReferences appends this to the refresh icon's link. GetWebPageFromUrl
		/// recognises the initial page plus this marker, and ForceRefresh strips it and empties the
		/// caches.
		/// </summary>
		private const string REFRESH_REQUEST = "&DeviceRefreshClicked";
		/// <summary>
		/// Prefix SetUserData expects before the "user:password" text.
		/// </summary>
		private const string AUTHORIZATION = "Authorization=";

		private const string SILENTERRORHANDLER = "function silentErrorHandler() {\n";
		private const string ALERTSTART = "alert (\n";
		private const string QUOTES = "\"";
		private const string ENDSLASH = "\\";
		private const string ALERTEND = ")\n";
		private const string RETURNTRUE = "return true;}\n";
		private const string ONERROR = "window.onerror=silentErrorHandler; \n";
		private const string NEWLINERETURN = "\r\n"; 
		/// <summary>
		/// Turns a CRLF inside the alerted uri into backslash-n, closing quote, plus, opening
		/// quote, so "a\r\nb" becomes "a\n" + "b" and the script string literal stays on one line.
		/// </summary>
		private const string ESCAPESLASHNPLUSQUOTE =  ENDSLASH+ "n" + QUOTES + " + " + QUOTES;
		/// <summary>
		/// Looked for in the products folder's subfolder named after the device's driver.
		/// </summary>
		private const string PRODUCTDEFAULTSFILE = @"ProductDefaults.xml";

		/// <summary>
		/// Prepended once to every cached html page by Convert2LocalReferences.
		/// </summary>
		private const string MOTW = "<!-- saved from url=(0014)about:internet -->\n";
		/// <summary>
		/// Query parameter marking a page for periodic re-fetch; the number after it is the
		/// interval in milliseconds, parsed by SetupTimer.
		/// </summary>
		private const string REFRESHTIMER = "Refresh=";
		
		#region Fields

		/// <summary>
		/// Receives connection state, errors and the file to show. It also offers SaveFile for
		/// responses that are downloads rather than pages.
		/// </summary>
		private IToolboxProxyDataView _view;
		/// <summary>
		/// Created by InitializeObjectManager. Every raw GET and POST goes through it, and its
		/// Password is set from _pwd before requests.
		/// </summary>
		private LedmXmlObjectManager _xmlObjects;

		// Note - These are exposed to other objects and some are set from other
		// objects, which is definitely NOT a good thing...  No time to fix it
		// now.

		private StringCollection _filesRetrieved;
		/// <summary>
		/// Html and css files whose links have already been followed. Adding a file before
		/// following its links is what stops the recursion in ParseWebPages on pages that link to
		/// each other.
		/// </summary>
		private StringCollection _filesParsed;
		/// <summary>
		/// Entries are only removed here, after a page is parsed, and cleared by ForceRefresh.
		/// </summary>
		private StringCollection _filesToParse;
		/// <summary>
		/// Device request for the page last asked for by GetWebPageFromUrl; DisplayError shows a
		/// stored error only for this uri.
		/// </summary>
		public string _currentURLpage;
		
		/// <summary>
		/// Per-port cache root set in Initialize. GetFileNameFromURI and GetURIfromFilename add a
		/// trailing separator to it in place.
		/// </summary>
		public string _masterFolder = string.Empty;
		public string _errorFile = string.Empty;
		/// <summary>
		/// Cache path of the initial page, computed in Initialize.
		/// </summary>
		public string _masterFile = string.Empty;
		/// <summary>
		/// Resolved lazily by GetInitialPageRequest from the ProductsDirectory preference, relative
		/// to the executing assembly's folder.
		/// </summary>
		public string _productsDirectory = string.Empty;
		/// <summary>
		/// Memoized result of GetInitialPageRequest; once set, neither the preference nor the
		/// defaults file is read again.
		/// </summary>
		public string _initialPageRequest = string.Empty;

		/// <summary>
		/// Maps a request uri to its cache file name relative to _masterFolder, for .html files
		/// only. It is filled by GetFileNameFromURI and read by GetURIfromFilename and
		/// Convert2FinalReferences.
		/// </summary>
		private Hashtable _uriFileHash;
		/// <summary>
		/// Error data keyed by the request string, recorded by HandleError for codes other than 401
		/// and 904 while connected; an entry for a request is only added once.
		/// </summary>
		private Hashtable _errorList;

		private bool _isNetworked;
		private bool _isConnected;
		private bool _displayingOldPages;
		private bool _displayingWebProxy;

		private ArrayList _devicePtrList;
		private ClientDevice _device;
		private IHPLaserJetService _hsc;
		private string _user = string.Empty;
		/// <summary>
		/// Set by SetUserData or captured from a password form post in PostRequest. Before requests
		/// it is copied into the object manager, and a 401 triggers one retry with it.
		/// </summary>
		private string _pwd = string.Empty;

		/// <summary>
		/// Device uri re-fetched on each timer tick; navigating to any other uri cancels the timer.
		/// </summary>
		private string _timerURI = string.Empty;
		private string _timerFilename = string.Empty;
		/// <summary>
		/// Default interval of one second, also passed to the timer's constructor in Initialize;
		/// SetupTimer replaces zero or negative parsed values with it.
		/// </summary>
		private int _timerInterval = 1000 ;
		/// <summary>
		/// Substrings read from the product defaults file. A file name or response containing any
		/// of them is handed to the view's SaveFile instead of being cached and shown.
		/// </summary>
		private string[] _savefiletypes;
		private bool _isTimerNeeded;
		private bool _cancelTimer;
		/// <summary>
		/// Static, so every presenter shares one timer, and each call to Initialize with a device
		/// replaces it.
		/// </summary>
		private static System.Timers.Timer _refreshTimer;

		#endregion

		#region Constructor

		/// <summary>
		/// The collections are created before Initialize runs, because Initialize calls
		/// GetFileNameFromURI, which may add to _uriFileHash. The connection flag is read from the
		/// device first, so Initialize can pass it to the view.
		/// </summary>
		public ToolboxProxyPresenter(IToolboxProxyDataView view, ClientDevice device, IHPLaserJetService hsc)
		{
			_view = view;
			_device = device;

			if (_device != null)
			{
				_isConnected = _device.IsConnected;
			}
			_hsc = hsc;

			// Initialize other stuff.
			_masterFile = string.Empty;
			_filesRetrieved = new StringCollection();
	        _filesParsed = new StringCollection();
	        _filesToParse = new StringCollection();
	        _devicePtrList = new ArrayList();
	        _errorList = new Hashtable();
			_uriFileHash = new Hashtable();
			_productsDirectory = string.Empty;
			Initialize(device);
		}

		#endregion Constructor

		#region Accessors

		#region Methods


		/// <summary>
		/// Returns true only when the device is non-null, the stored connection flag is set and the
		/// manager is built without throwing. A thrown exception is logged and gives false.
		/// </summary>
		public bool InitializeObjectManager(ClientDevice device, IHPLaserJetService hsc)
		{
			bool status = false;
 
		  if ((device != null) && _isConnected)
		  {
		      try
		      {
					  _xmlObjects = new LedmXmlObjectManager(device, device.DevGuid, hsc, _isConnected);

		          if (_xmlObjects != null)
		          {
		              status = true;
		          }
		      }
		      catch (Exception e)
		      {                    
		        DebugOutput.WriteLine("InitializeObjectManager :: Exception caught in GetWebPages: {0} {1}",
		          DebugOutput.minimal, new object[] {e.Message, e.StackTrace});
		      }
		  }
		  else
		  {
		      DebugOutput.WriteLine("InitializeObjectManager :: Device is not connected -- exitting", DebugOutput.minimal);
		  }

		  return status;
		} // end InitializeObjectManager

		/// <summary>
		/// Plain substring test. With ".exe" in the list, "setup.exe" matches. With no list loaded
		/// the result is false.
		/// </summary>
		private bool NeedsFileSave(string buffer)
		{
			if (_savefiletypes != null) 
			{
				foreach (string s in _savefiletypes)
				{
					if (buffer.Contains(s)) 
					{ 
						return true;
					} // found one
				}
			}
			return false;
		} // End NeedsFileSave

		/// <summary>
		/// Gives the inverse of NeedsFileSave, including true when no list is loaded. GetRequest
		/// uses it to decide which files to remember as retrieved.
		/// </summary>
		private bool NOTNeedsFileSave(string buffer)
		{
			if (_savefiletypes != null)
			{
				bool found = false;
				foreach (string s in _savefiletypes)
				{
					if (buffer.Contains(s)) { found = true;}
				}
				return (!found);
			}
			return true;
		} // End NOTNeedsFileSave

		/// <summary>
		/// Splits the refresh parameter off a uri and arms the timer state. Example:
		/// "/hp/device/p.html?x=1&amp;Refresh=5000" gives interval 5000 and returns
		/// "/hp/device/p.html?x=1" once the trailing "&amp;" is cut. It relies on Initialize having
		/// created the timer.
		/// </summary>
		private string SetupTimer(string uri)
		{
			DebugOutput.WriteLine("SetupTimer :: uri is {0}", DebugOutput.minimal, new object[] { uri });

			string retUri = uri;
			if (uri.Contains(REFRESHTIMER))
			{
				_isTimerNeeded = true;
				// in case the timer is already going ; turn it off
				_refreshTimer.Stop();
				_cancelTimer = false;

				// Everything after the marker is the interval text; everything before it is the
				// page to re-fetch.
				int idx = uri.IndexOf(REFRESHTIMER);
				retUri = uri.Substring(0, idx);
				string interval = uri.Substring(idx);
				interval = interval.Replace(REFRESHTIMER, "");
				// the value ends where a further parameter starts; one that can't be read gives 0
				Int32.TryParse(interval.Split('&', '%')[0], out _timerInterval);
				if (_timerInterval <= 0)
				{
					// set default value of 1 sec if <= 0
					_timerInterval = 1000; 
				}
				// identify requests
				if (retUri.EndsWith("%3f"))
				{
					retUri = retUri.Substring(0, retUri.LastIndexOf("%3f"));
				}
				if (retUri.EndsWith("%3F"))
				{
					retUri = retUri.Substring(0, retUri.LastIndexOf("%3F"));
				}
				if (retUri.EndsWith("&amp;"))
				{
					retUri = retUri.Substring(0, retUri.LastIndexOf("&amp;"));
				}
				if (retUri.EndsWith("&"))
				{
					retUri = retUri.Substring(0, retUri.LastIndexOf("&"));
				}
				if (retUri.EndsWith("%26"))
				{
					retUri = retUri.Substring(0, retUri.LastIndexOf("%26"));
				}
			}
				// Runs even when no marker was found, so the uri passed in becomes the timer uri
				// either way.
				_timerURI = retUri;
			DebugOutput.WriteLine("SetupTimer :: _timerURI is {0}", DebugOutput.detailed, new object[] { _timerURI });
			return retUri;
		}


		/// <summary>
		/// Posts form data, then fetches the page the device points to in its response and returns
		/// that page's cache path. Empty data returns the filename unchanged. On failure the result
		/// is empty. After a 401, when a known password differs from the one in use, the password
		/// is applied and the post is repeated; the repeat stops because the passwords then match.
		/// </summary>
		private string PostRequest(string uri, string data, string filename)
		{
			bool status = false;
			bool _400Err = false;
			// Only this branch posts; with no data nothing is sent and only the final logging and
			// return run.
			if (data.Length > 0)
			{
                DeviceResponse response = null;

                string postUri = MassageURI(uri);

				DebugOutput.WriteLine("PostRequest :: {0} : data length : {1}", DebugOutput.detailed, new object[] {postUri, data.Length});
                response = _xmlObjects.RawHttpPostRequest(postUri, data);
				string respBuff;
				if (response.ResponseBuffer != null)
				{
					respBuff = Encoding.UTF8.GetString(response.ResponseBuffer);
					DebugOutput.WriteLine ("PostRequest :: Response recvd : Loc: {0}, Code : {1}", DebugOutput.detailed, new object[] {response.Location, response.ResponseCode});
		            DebugOutput.WriteLine("PostRequest :: Buffer : {0}", DebugOutput.detailed, new object[] {respBuff});

					// Only responses naming an html page or a save type lead on to a follow-up
					// fetch; other successful responses fall through and return the incoming
					// filename.
					if (respBuff.Contains(".html") || NeedsFileSave(respBuff))
					{
						DebugOutput.WriteLine ("PostRequest :: go to GetURIFromResponse", DebugOutput.detailed);
						// The follow-up page comes from the response's Location, cut down to its
						// device-relative part.
						string res = GetURIFromResponse(response.Location);
						if (res.Contains(REFRESHTIMER))
						{
							res = SetupTimer(res);
						}


						// The follow-up page's cache path; when the timer was armed above, the
						// timer re-fetches into this file.
						string pfilename = Path.Combine(_masterFolder,GetFileNameFromURI(res, ""));
						if (_isTimerNeeded)
						{
							_timerFilename = pfilename;
						}
						// remove it from the list so we can get it again
						if (_filesRetrieved.Contains(pfilename))
						{
							_filesRetrieved.Remove(pfilename);
						}
						
						// if its in the parsed filenames remove it
						if (_filesParsed.Contains(pfilename))
						{
							_filesParsed.Remove(pfilename);
						}

				        // get the password if you will need it
						if (respBuff.Contains("config_result") && respBuff.Contains("PasswdVal")  &&
				            postUri.Contains("password") && data.Contains("Password=") )
				        {
							char [] separator = {'=','&' };
							string[] toke = data.Split(separator);
							int size = toke.Count();
							if (size > 0)
							{
								for (int i =0; i < size; i++)
								{
									if (toke[i] == "Password" && i+1 <= size)
									{
										string pass = toke[i+1];
										_pwd = URLDecoder.Decode(pass);
									}
								}
							}

				        } // contains Passwdval

						if (_pwd != string.Empty)
						{
							_xmlObjects.Password = _pwd;
						}
						// Save types go to the view. An empty path from SaveFile, or a completed
						// transfer, leaves the view's current url as the result.
						if (this.NeedsFileSave(pfilename))
						{
							string s = _view.SaveFile(res, pfilename);
							// upload or download file
							if (s != string.Empty)
							{
								// upload or download file to device
								if (GetRequest(res, s) == false)
								{
									DebugOutput.WriteLine ("PostRequest :: GetRequest Error getting web page : {0} into {1} ", DebugOutput.minimal,
										new object[] { res, s });
									// Flags a failure, so the result below becomes empty.
									status = true;
								}
								else
								{
									// return html file
									filename = _view._url;
								}
							}
							else
							{
								filename = _view._url;
							}
						}
						else
						{
							if (GetRequest(res, pfilename) == false)
							{
								DebugOutput.WriteLine("PostRequest ::  Error getting web page : {0}", DebugOutput.detailed, new object[] {res});
								status = true;
							}
							else
							{
								// Order matters. Local rewriting strips the device prefix, parsing
								// fetches the linked files and fills _uriFileHash, and final
								// rewriting then swaps request uris for cache names.
								Convert2LocalReferences(pfilename);
								if (_filesParsed.Contains(pfilename) == false)
								{
									ParseWebPages(pfilename);
									if (_filesToParse.Contains(pfilename))
									{
										DebugOutput.WriteLine("PostRequest :: _filesToParse --> Removing {0}", DebugOutput.verbose, new object[] {pfilename});
										_filesToParse.Remove(pfilename);
									}
									Convert2FinalReferences(pfilename);
								}
								else
								{
									DebugOutput.WriteLine ("PostRequest :: Already Parsed file *n* : {0}", DebugOutput.verbose, new object[] { pfilename });
								}
                                // The timer is started only after the page to refresh has been
                                // fetched successfully.
                                if (_isTimerNeeded)
                                {
                                    DebugOutput.WriteLine("_isTimerNeeded is true, turn on the timer every {0} ms", DebugOutput.minimal, new object[] { _timerInterval });
                                    _refreshTimer.Start();
                                }
								DebugOutput.WriteLine ("PostRequest :: Exitting PostRequest returning filename : {0} ", DebugOutput.detailed, new object[] {pfilename});
								return pfilename;
							}
						}
					}
					else
					{
						DebugOutput.WriteLine("PostRequest :: respBuff : {0} does not contain .html, .cer, .pfx or .exe", DebugOutput.detailed, new object[] { respBuff});
					} // no .html just return
				} // end responseBuffer not null
				else 
				{
					// A null buffer is treated as an error response, and HandleError decides
					// whether a password retry is due.
					DebugOutput.WriteLine ("PostRequest :: RawHttpPostRequest RESPONSE error code : {0}", DebugOutput.detailed, new object[] {response.ResponseCode});
					status = true;
					_400Err = HandleError(uri, filename, postUri, response);
				}
			}
			if (status)
			{
				DebugOutput.WriteLine("PostRequest :: ERROR posting data, try to get webpage", DebugOutput.minimal);
				filename = string.Empty;
			}
			// Retries at most once per password change, since the condition fails once the manager
			// holds _pwd.
			if (_400Err && _pwd != string.Empty && _xmlObjects.Password != _pwd)
			{
				_xmlObjects.Password = _pwd;
				filename = PostRequest(uri, data, filename);
			}
			DebugOutput.WriteLine ("PostRequest :: Exitting PostRequest returning filename : {0} ", DebugOutput.detailed, new object[] {filename});
			return filename;
		}

		/// <summary>
		/// Deserializes the product defaults, stores its save types in _savefiletypes and returns
		/// its default page. Only deserialization errors fall back to INITIAL_PAGE_REQUEST; the
		/// caller checks that the file exists.
		/// </summary>
		private string GetInitialPagefromXml(string filepath)
		{
			using (FileStream sr = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
                try
                {
                    Type type = typeof(DefaultList);
                    System.Xml.Serialization.XmlSerializer s = new System.Xml.Serialization.XmlSerializer(type);
                    DefaultList d = (DefaultList) s.Deserialize(sr);
                    _savefiletypes = d.SaveFile;
                    return d.DefaultPage;
                }
                catch (Exception e)
                {
                    DebugOutput.WriteLine(@"GetInitialPagefromXml: exception: {0} return Caracal default", DebugOutput.minimal, new object[] {e.Message});
                    return (INITIAL_PAGE_REQUEST); // return default
                }
			}

		}

		/// <summary>
		/// Returns the memoized start page, or finds it from the products folder. Example:
		/// preference "Products", assembly folder C:\App and driver "X" lead to
		/// C:\App\Products\X\ProductDefaults.xml. A missing preference, folder or file gives
		/// INITIAL_PAGE_REQUEST.
		/// </summary>
		private string GetInitialPageRequest()
		{
			if (_initialPageRequest != string.Empty)
			{
				return _initialPageRequest;
			}
			if (_productsDirectory == string.Empty)
			{
				string productdir = Preferences.GetValue(@"ProductsDirectory");
				// With no preference, the default is stored and _productsDirectory stays empty, so
				// the block below is skipped.
				if (productdir == string.Empty)
				{
					_initialPageRequest = INITIAL_PAGE_REQUEST;
				}
				else
				{
					string approotpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					_productsDirectory = Path.Combine(approotpath, productdir);
				}
			}

			if (_productsDirectory != string.Empty)
			{
				DirectoryInfo di = new DirectoryInfo(_productsDirectory);
				if (di.Exists)
				{
					// The loop only confirms that a subfolder named exactly after the driver
					// exists; the path compared is the same on every pass.
					string[] hostFolders = Directory.GetDirectories(_productsDirectory);
					// search through all possible matches
					foreach (string folder in hostFolders)
					{
						string pfolder = Path.Combine(_productsDirectory, _device.DriverName );
						if (folder == pfolder)
						{
							// find product defaults file
							string productDefaultsfile = Path.Combine(pfolder, PRODUCTDEFAULTSFILE);
							FileInfo fi = new FileInfo(productDefaultsfile);
							if (fi.Exists)
							{
								_initialPageRequest = GetInitialPagefromXml(productDefaultsfile);
								break;
							}
						}
					} // foreach
					// No matching folder or defaults file was found, so the default page is used.
					if (_initialPageRequest == string.Empty)
					{
						_initialPageRequest = INITIAL_PAGE_REQUEST;
					}

				}
				else
				{
					_initialPageRequest = INITIAL_PAGE_REQUEST;
				}
			}

			DebugOutput.WriteLine("GetInitialPageRequest:: returned : {0}", DebugOutput.detailed, new object[] {_initialPageRequest});
			return _initialPageRequest;
		}



		/// <summary>
		/// Entry point for the view. Turns a URL or cached path into a device request, fetches and
		/// rewrites it, and returns the local file to display. An empty result means the browser
		/// should handle the URL itself. The data argument must not be null, since its length is
		/// read first; non-empty data makes the request a post.
		/// </summary>
		public string GetWebPageFromUrl(string uri, string data, bool forceRefresh)
		{
			DebugOutput.WriteLine("GetWebPageFromUrl :: uri : {0} data length: {1} forceRefresh: {2}", DebugOutput.detailed, new object[] {uri, data.Length, forceRefresh});
 
			// An empty uri means the start page, built from HPDEVICE and the configured initial
			// page.
			if (uri == string.Empty)
			{
				DebugOutput.WriteLine ("GetWebPageFromUrl :: Cannot display empty url assuming initial url", DebugOutput.detailed);
				uri = HPDEVICE + GetInitialPageRequest();
			}

			// Any navigation away from the refreshing page stops the timer and clears its state,
			// so ticks no longer overwrite the view's file.
			if (_isTimerNeeded &&  uri != _timerURI)
			{
				DebugOutput.WriteLine("GetWebPageFromUrl :: user navigated to another page. Kill timer", DebugOutput.detailed);
				_cancelTimer = true;
				_refreshTimer.Stop();
				_timerURI = "";
				_isTimerNeeded = false;
			}

			string filename = "";
			string postUri ="";
			// Anything not already inside the cache folder is a device uri. A cached path is
			// mapped back to the uri recorded for it.
			if (!uri.Contains(_masterFolder))
			{
				filename = Path.Combine(_masterFolder, GetFileNameFromURI(uri, ""));
				postUri = MassageURI(uri);
			}
			else
			{
				filename = uri;
				postUri = GetURIfromFilename(uri);
			}
						
			_currentURLpage = postUri;

			bool _400Err = false;
			// The refresh link produced by Convert2LocalReferences; asking for it, or
			// forceRefresh, clears every cache list before fetching.
			string refreshUri = HPDEVICE + GetInitialPageRequest() + REFRESH_REQUEST ;

			if ((postUri == refreshUri) || forceRefresh)
			{
				postUri = ForceRefresh(postUri);
			}

			// Script calls, absolute URLs and blank pages are not proxied; the empty result leaves
			// them to the browser.
			if (uri.Contains("javascript:WindowOpen") || uri.Contains(HTTP) || uri.Contains(HTTPS) ||  uri.Contains("about:blank") )
			{
				filename = string.Empty;
                DebugOutput.WriteLine("GetWebPageFromUrl :: Exitting GetWebPageFromUrl uri is {0}, returning filename is empty", DebugOutput.minimal, new object[] {uri});
                return filename;
			}
			// History navigation script is also left to the browser.
			if (postUri.Contains("history."))
			{
                filename = string.Empty;
                DebugOutput.WriteLine("GetWebPageFromUrl :: Exitting GetWebPageFromUrl uri is {0}, returning filename is empty", DebugOutput.minimal, new object[] { uri });
                return filename;
			}

			if (data.Length > 0)
			{
				filename = PostRequest(uri, data, filename);
                DebugOutput.WriteLine("GetWebPageFromUrl :: Exitting GetWebPageFromUrl uri is {0}, returning filename is {1}", DebugOutput.detailed, new object[] { uri, filename });
			    return filename;
			}

			if (_pwd != string.Empty)
			{
				_xmlObjects.Password = _pwd;
			}
			// anything that has to be saved does it in this first call and gets done
			if (NeedsFileSave(filename))
			{
				// SaveFile returns the path the file goes to, or empty when nothing is to be
				// transferred; either way the view's current url is shown afterwards.
				string s = _view.SaveFile(postUri, filename);
				// upload or download file
				if (s != string.Empty)
				{
					// upload or download file to device
					if (GetRequest(postUri,  s) == false)
					{
						DebugOutput.WriteLine ("GetWebPageFromUrl :: GetRequest Error getting web page : {0} into {1} ", DebugOutput.minimal, new object[] { postUri, s})  ;
						_400Err = true;
					}
					else
					{
						// return html file
						filename = _view._url;
					}
				}
                else
                {
                    filename = _view._url;
                }
			}
            else
            {
                // GetRequest also returns true for a file already retrieved, so cached pages can
                // be revisited without a new download.
                if (GetRequest(postUri, filename) == false)
                {
                    DebugOutput.WriteLine("GetWebPageFromUrl :: Error getting web page : {0}", DebugOutput.detailed, new object[] { postUri });
                    filename = string.Empty;
                }
                else
                {
                    if (_400Err)
                    {
                        DebugOutput.WriteLine("GetWebPageFromUrl :: Error posting data to web page but able to retrieve the webpage", DebugOutput.minimal);
                    }

                    Convert2LocalReferences(filename);
                    // Only html and css files carry links worth following; other files are
                    // returned as downloaded.
                    if (filename.EndsWith("html") || filename.EndsWith(@"css") )
                    {
                        if (_filesParsed.Contains(filename) == false)
                        {
                            ParseWebPages(filename);
                            if (_filesToParse.Contains(filename))
                            {
                                DebugOutput.WriteLine("GetWebPageFromUrl :: _filesToParse --> Removing {0}", DebugOutput.verbose, new object[] { filename });
                                _filesToParse.Remove(filename);
                            }
                            Convert2FinalReferences(filename);
                        }
                        else
                        {
                            DebugOutput.WriteLine("GetWebPageFromUrl :: Already Parsed file *n* : {0}", DebugOutput.verbose, new object[] { filename });
                        }
                    }

                }
                // Runs again so a page parsed earlier picks up mappings added since. It has no
                // effect when the fetch failed, because an empty filename has no .html extension.
                Convert2FinalReferences(filename);

            }

            DebugOutput.WriteLine("Exitting GetWebPageFromUrl uri is {0}, returning filename is {1}", DebugOutput.minimal, new object[] { uri, filename });
		    return filename;
		}
		

		/// <summary>
		/// Takes "Authorization=user:password". Example: "Authorization=bob:pw" sets user "bob" and
		/// password "pw". The text is split on every colon, so only the part between the first and
		/// second colon becomes the password.
		/// </summary>
		public void SetUserData(string data)
		{
			if ((data != null) && (data.Length > 0) && data.StartsWith(AUTHORIZATION))
			{
				string decodedUserData = data.Substring(AUTHORIZATION.Length);
				if (decodedUserData.Contains(":"))
				{
					char[] separator = { ':' };
					string[] toke = decodedUserData.Split(separator);
					if (toke.Count() > 1)
					{
						_user = toke[0];
						_pwd = toke[1];
					}
				}
			} // end !null
		} // End SetUserData


		/// <summary>
		/// Binds the presenter to a device: hooks service close and connection events, picks the
		/// per-port cache folder and the initial page's cache path, and builds the refresh timer. A
		/// null device stores null and returns before any of this, leaving _masterFolder empty.
		/// </summary>
		public void Initialize(ClientDevice device)
		{
			_device = device;
			if (device == null)
			{
				return;
			}
			DebugOutput.WriteLine("ToolboxProxyPresenter::Initialize: ecd is {0}", DebugOutput.detailed, new object[] {_device.DeviceList});
			_hsc.SonServiceCloseEvent += new ServiceCloseDelegate(_hsc_SonServiceCloseEvent);
			device.DeviceList.DeviceConnectionStateEvent += new DeviceConnectionStateEventHandler(DeviceConnectionState);

			_view._connected = _isConnected;
			// One cache folder per port name, under the common application data folder.
			_masterFolder = GetTempFolderPath(device.PortName);
			string initialpage = HPDEVICE + GetInitialPageRequest();
			_masterFile = Path.Combine(_masterFolder, GetFileNameFromURI(initialpage, ""));

			// set up timer
			_refreshTimer = new System.Timers.Timer(_timerInterval);
			_refreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(_refreshTimer_Elapsed);
			// raise it on the view's thread, which also navigates and shares the lists of files
			_refreshTimer.SynchronizingObject = _view as System.ComponentModel.ISynchronizeInvoke;

			DisplayingOldPages = false;
			DisplayingWebProxy = false;

		}

		/// <summary>
		/// Re-fetches the refreshing page into the same cache file and points the view at it again.
		/// The timer is stopped during the work and restarted only if nobody navigated away
		/// meanwhile. A failed fetch returns without restarting, which ends the refresh cycle.
		/// </summary>
		private void _refreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (_cancelTimer)
			{
				DebugOutput.WriteLine("_refreshTimer_Elapsed :: _cancelTimer is true, turn OFF the timer ", DebugOutput.detailed);
				_refreshTimer.Stop();
				_timerURI = "";
				_isTimerNeeded = false;

				return;
			}
			// turn off the timer
			_refreshTimer.Stop();
			// remove it from the list so we can get it again
			if (_filesRetrieved.Contains(_timerFilename))
			{
				_filesRetrieved.Remove(_timerFilename);
			}
			bool found = _filesParsed.Contains(_timerFilename);

			// get the password if you need
			if (_pwd != string.Empty)
			{
				_xmlObjects.Password = _pwd;
			}
			DebugOutput.WriteLine("_refreshTimer_Elapsed :: calling GetRequest : {0} ", DebugOutput.detailed, new object[] { _timerURI });
			if (GetRequest( _timerURI,_timerFilename) == false)
			{
				DebugOutput.WriteLine("_refreshTimer_Elapsed :: GetRequest Error getting web page : {0} into {1} ", DebugOutput.minimal,
					new object[] {_timerURI,_timerFilename });
				return;
			}

			Convert2LocalReferences(_timerFilename);
			if (_filesParsed.Contains(_timerFilename) == false)
			{
				ParseWebPages(_timerFilename);
				if (_filesToParse.Contains(_timerFilename))
				{
					DebugOutput.WriteLine("_refreshTimer_Elapsed :: _filesToParse --> Removing {0}", DebugOutput.verbose, new object[] {_timerFilename});
					_filesToParse.Remove(_timerFilename);
				}
			}
			else
			{
				DebugOutput.WriteLine ("_refreshTimer_Elapsed :: Already Parsed file *n* : {0}", DebugOutput.verbose, new object[] { _timerFilename });
			}
			Convert2FinalReferences(_timerFilename);

			if (!_cancelTimer)
			{
				DebugOutput.WriteLine("_refreshTimer_Elapsed :: refreshing file : {0} ", DebugOutput.detailed, new object[] { _timerFilename });
				// Setting the view's file is what shows the refreshed copy.
				_view._file = _timerFilename;
				// restart the timer
				_refreshTimer.Start();
			}
			else
			{
				DebugOutput.WriteLine("_refreshTimer_Elapsed :: timer cancelled not refreshing file : {0} ", DebugOutput.detailed, new object[] { _timerFilename });

			}

		}
		

		
		/*
		 * HSC is closing 
		 */
		private void _hsc_SonServiceCloseEvent()
		{
			if (_view!=null)
			{
				bool status = _view.CloseUI();

				if (!status)
				{
					//log as error to HSC
					DebugOutput.WriteLine("_hsc_SonServiceCloseEvent returned error", DebugOutput.minimal);
				}
			}
		}
		

		public string MassageURI(string uri)
		{
			string ppUri = uri;
			string masterFolder = _masterFolder;
			if (!masterFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				masterFolder += Path.DirectorySeparatorChar.ToString();
			}

			// Second form of the folder with spaces as %20, matching URLs the browser has encoded.
			string masterFolder2 = masterFolder;
			if (masterFolder2.Contains(" "))
			{
				masterFolder2 = masterFolder2.Replace(" ", "%20");
			}

			if (ppUri.StartsWith(@"file:///"))
			{
				ppUri = ppUri.Replace(@"file:///", @"");
			}
			if (ppUri.Contains(@"/"))
			{
				ppUri = ppUri.Replace('/','\\');
			}
			
			if (ppUri.Contains(masterFolder))
			{
				ppUri = ppUri.Replace(masterFolder, HPDEVICE);
			}
            if (ppUri.Contains(masterFolder2))
            {
                ppUri = ppUri.Replace(masterFolder2, HPDEVICE);
            }

			ppUri = ppUri.Replace('\\', '/');
			// Drops everything up to the first colon, such as a leftover drive letter: "C:/x"
			// becomes "/x".
			if (ppUri.Contains(":"))
			{
				ppUri = ppUri.Substring(ppUri.IndexOf(':') + 1);
			}
	
			DebugOutput.WriteLine("MassageURI :: converts {0} to {1}", DebugOutput.verbose, new object[] { uri, ppUri });

			return ppUri;
		}
			


		/// <summary>
		/// Builds the common application data path plus PROXYDIR plus the port name. On first use
		/// the folder is created and given full access for everyone.
		/// </summary>
		public string GetTempFolderPath(string portname)
		{
			string localdir = PROXYDIR + portname;

			const Environment.SpecialFolder SEF = System.Environment.SpecialFolder.CommonApplicationData;
			string folderRoot = System.Environment.GetFolderPath(SEF);
			string tmpdirpath = System.IO.Path.Combine(folderRoot, localdir);

            if (!Directory.Exists(tmpdirpath))
            {
                Directory.CreateDirectory(tmpdirpath);
				OSUtils.SetEveryoneFullAccessDirectorySecurity(tmpdirpath);
			}
			return tmpdirpath;
		}

		/// <summary>
		/// Maps a request uri to a file name relative to the cache folder. It also creates needed
		/// subfolders and records html mappings. Example:
		/// "/hp/device/info_deviceStatus.html?tab=Status&amp;amp;menu=DevStatus" becomes
		/// "info_deviceStatus.html_tab=Status-menu=DevStatus"; the ".html" between the first '.'
		/// and the next '_' is appended again, giving a name ending in ".html". A result that would
		/// land outside the cache folder is returned as empty.
		/// </summary>
		public string GetFileNameFromURI(string uri, string ext)
		{
			string file = uri;
            
			if (!_masterFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				_masterFolder = _masterFolder + Path.DirectorySeparatorChar.ToString();
			}
			if (file.Contains(_masterFolder))
			{
				file = file.Replace(_masterFolder, "");
			}
			if (file.StartsWith(HPDEVICE))
			{
				file = file.Replace(HPDEVICE, "");
			}
			if (file.StartsWith(HPDEVICEALT))
			{
				file = file.Replace(HPDEVICEALT, "");
			}

			// Query characters, plain or encoded, become '_' and '-' so the whole query fits in
			// one legal file name.
			if (file.Contains("?"))
			{
				file = file.Replace('?', '_');
			}
			if (file.Contains("%3f"))
			{
				file = file.Replace("%3f", "_");
			}
			if (file.Contains("%3F"))
			{
				file = file.Replace("%3F", "_");
			}
			if (file.Contains("&amp;"))
			{
				file = file.Replace("&amp;", "-");
			}
			if (file.Contains("&"))
			{
				file = file.Replace('&', '-');
			}
			if (file.Contains("%26"))
			{
				file = file.Replace("%26", "-");
			}
            
			string strippedExt = "";
			string clippedFile = "";
			// strip off the extension
			if ((file.Contains("\\")) || (file.Contains("/")))
            {
			    char[] separator = {'\\', '/'};
				string[] toke = file.Split(separator);
				int size = toke.Count();
				// always start from the end and find the fist occurrence
				// as the last folder may have the path.ext we need to handle that.
				for (int i = size-1; i >= 0; i--)
				{
					string t = toke[i];
					if (t.Contains("."))
					{
						clippedFile = t;
						int extFind = t.IndexOf('.');
						// the htm ck_wsauth.htm&00test_dev_mgmt.htm_fs_test&3ay5qw2qyk  is really 1 file not 2
						// so take it all off
						int extFindNew = t.IndexOf('_', extFind);
						// With a '_' after the dot, the query text is part of the file name. Only
						// the text from the dot to that '_' counts as the extension, and the name
						// is kept whole.
						if (extFindNew > -1)
						{
							strippedExt = t.Substring(extFind, extFindNew - extFind);
						}
						else
						{
							// Without a '_', the extension runs from the first dot to the end and
							// every occurrence of it is removed from the name, to be appended
							// again below.
							strippedExt = t.Substring(t.IndexOf('.'));
							clippedFile = clippedFile.Replace(strippedExt, "");
						}
                        
						if (clippedFile != string.Empty)
						{
							string folders = string.Empty;
							for (int s = 0; s < i; s++)
							{
								folders += toke[s];
								folders += '/';
							}
							// Folders are created only when they resolve inside the cache root.
							if (folders != string.Empty && IsInsideMasterFolder(folders))
							{
								string folderPath = _masterFolder + folders;
								if (!Directory.Exists(folderPath))
								{
									Directory.CreateDirectory(folderPath);
									OSUtils.SetEveryoneFullAccessDirectorySecurity(folderPath);
									DebugOutput.WriteLine("GetFileNameFromURI :: Created folder " + folderPath, DebugOutput.detailed);
								}

							}
							folders += clippedFile;
							clippedFile = folders;
						}
						break;
					}
				}
			} // end /
			else if (file.Contains("."))
			{
				clippedFile = file;
				int extFind = file.IndexOf('.');
				int extFindNew = file.IndexOf('_', extFind);
				if (extFindNew > -1)
				{
					strippedExt = file.Substring(extFind, extFindNew - extFind);
				}
				else
				{
					strippedExt = file.Substring(file.IndexOf('.'));
					clippedFile = clippedFile.Replace(strippedExt, "");
				}
			}
			else
			{
				clippedFile = file;
			}
			// add extension
			if (clippedFile != string.Empty)
			{
				if (clippedFile.EndsWith(strippedExt))
				{
					clippedFile = clippedFile.TrimEnd(strippedExt.ToCharArray());
				}
				// A non-empty ext argument replaces the extension cut off above.
				if (ext != string.Empty)
				{
					clippedFile += ext;
				}
				else // add the cut off stripped extension
				{
					clippedFile += strippedExt;
				}
			}
			if (clippedFile.Contains('/'))
			{
				clippedFile = clippedFile.Replace('/', '\\');
			}
			// Rejects names that resolve outside the cache root, such as ones climbing with "..",
			// by returning an empty name.
			if (clippedFile != string.Empty && !IsInsideMasterFolder(clippedFile))
			{
				DebugOutput.WriteLine("GetFileNameFromURI :: Uri {0} maps outside of {1}", DebugOutput.minimal, new object[] {uri, _masterFolder});
				clippedFile = string.Empty;
			}

			DebugOutput.WriteLine("GetFileNameFromURI :: Uri {0} converted to filename {1}", DebugOutput.verbose, new object[] {uri, clippedFile});
			
			//build the list of uri to file
			if  (clippedFile.EndsWith(@".html"))
			{
				if (_uriFileHash.Contains(uri) == false)
				{
					DebugOutput.WriteLine ("GetFileNameFromURI :: Added to _uriFileHash", DebugOutput.verbose);
					_uriFileHash.Add(uri,clippedFile);
				}
				else
				{
					DebugOutput.WriteLine ("GetFileNameFromURI :: uri is already in _uriFileHash", DebugOutput.verbose);
				}
			}



			return clippedFile;
		}

		/// <summary>
		/// Resolves the path against the cache root, or against the current directory when the root
		/// is empty. The result must start with the root plus a trailing separator, compared
		/// ignoring case, so a sibling such as "P1x" does not match "P1\". Any path error counts as
		/// outside.
		/// </summary>
		private bool IsInsideMasterFolder(string relativePath)
		{
			try
			{
				string baseFolder = (_masterFolder.Length > 0) ? _masterFolder : ".";
				string root = Path.GetFullPath(baseFolder);
				if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					root += Path.DirectorySeparatorChar;
				}
				string full = Path.GetFullPath(Path.Combine(baseFolder, relativePath));
				return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reacts to a failed response. The file is forgotten so the next GetRequest downloads it
		/// again, except a gif that got 404, which stays marked so it is not asked for again. While
		/// connected, 904 marks the device disconnected and shows the error. A 401 shows it only
		/// for the visible page or automatically loaded pages and returns true to ask for a
		/// password retry. Other codes are stored once per request.
		/// </summary>
		private bool HandleError(string uri, string filenametoSave, string httpRequest, DeviceResponse devResponse)
		{
			bool _400Err = false;
			DebugOutput.WriteLine("HandleError :: uri : {0} :filenametoSave : {1} : httpRequest : {2} : RESPONSE error code : {3}", DebugOutput.detailed,
				new object[] { uri, filenametoSave, httpRequest, devResponse.ResponseCode });
			//remove it from the files retrieved
			if (_filesRetrieved.Contains(filenametoSave))
			{
				// certtesting gif list to look for
				if (((int)devResponse.ResponseCode == 404)  && (filenametoSave.EndsWith(".gif")))
				{
					DebugOutput.WriteLine("not removing from retrieved list {0}", DebugOutput.verbose, new object[] { filenametoSave });
				}
				else
				{
					_filesRetrieved.Remove(filenametoSave);
				}
			}

			if (_isConnected)
			{


				CErrorData errData = new CErrorData();
				errData.errCode = (int)devResponse.ResponseCode;
				errData.errDisplayed = false;
				errData.errFilename = filenametoSave;
				errData.errUri = uri;

				if ((int)devResponse.ResponseCode  == 904)
				{
					// DEVICE IS GONE 904
					// set to false so it will not keep sending the data
					_isConnected = false;
					// Goes through the normal connection handler so the view's connection flag
					// changes too.
					DeviceConnectionState(_device.DevGuid, ServiceCommunicator.ConnectionState.DISCONNECTED);
					// set the error flag for future display with webbrowser
					_view._showError = errData;
				}
				else if ((int)devResponse.ResponseCode == 401)
				{
					DebugOutput.WriteLine("HandleError :: (Unauthorized401) and _view._url : {0} :_view._file : {1} ", DebugOutput.detailed,
						new object[]{_view._url, _view._file});
                    // display the error
                    if (_view._url == filenametoSave)
                    {
						errData.errDisplayed = true;
                        _view._showError = errData;
                    }
					// special case of Support page or any other page that gets automaticaly used
					// it does get displayed
					else if ( _view._url.Length <= 0 )
					{
						if (filenametoSave.EndsWith(@"support.html") || filenametoSave.EndsWith(@"order_supplies.html"))
						{
							errData.errDisplayed = true;
							_view._showError = errData;
						}
					}
					_400Err = true;
				}
				else if (!_errorList.ContainsKey(httpRequest))
				{
					_errorList.Add(httpRequest, errData);
				}
			}
			return _400Err;
		}


		/// <summary>
		/// Shows a stored error only when its uri is the page most recently requested by
		/// GetWebPageFromUrl; errors for linked resources stay in the table.
		/// </summary>
		private void DisplayError(string uri)
		{
			if (_isConnected)
			{
				if (_errorList.ContainsKey(uri))
				{
					//check if its the displayed one
					IDictionaryEnumerator ide = _errorList.GetEnumerator();
					CErrorData errData = null;

					while (ide.MoveNext())
					{
						string key = (string)ide.Key;
						errData = ((CErrorData)ide.Value);
						if (key == uri)
						{
							if (uri == _currentURLpage)
							{
								_view._showError = errData;
								return;
							}
						}
					}
				}

			}
		}

		/// <summary>
		/// Downloads uri into filenametoSave unless the file is already marked as retrieved, in
		/// which case true is returned at once. Html and save-type files are never marked, so they
		/// are fetched every time. False comes from a null response, a null buffer or an exception.
		/// A 401 with a new known password retries once.
		/// </summary>
		public bool GetRequest(string uri, string filenametoSave)
		{
			DebugOutput.WriteLine ("GetRequest :: Uri: {0} Filename : {1}", DebugOutput.verbose, new object[] {uri, filenametoSave });
			bool status = false;

			bool _400Err = false;
 
			// put in the list of retrieved filenames
			if (_filesRetrieved.Contains(filenametoSave) == false)
			{
				string HTTPrequest = uri;
				// Marking happens before the download; a thrown exception unmarks it so a later
				// call retries.
				if (!filenametoSave.EndsWith("html") && NOTNeedsFileSave(filenametoSave))
				{
					_filesRetrieved.Add(filenametoSave);
					DebugOutput.WriteLine ("GetRequest :: _filesRetrieved --> Adding {0}", DebugOutput.verbose, new object[] {filenametoSave});
				}
                try
                {
                    DeviceResponse response = null;
					if (_xmlObjects == null) // should never happen
					{
						InitializeObjectManager(_device, _hsc);
					}
                    // Spaces are encoded, since cached names may contain them and the request must
                    // not.
                    if (HTTPrequest.Contains(" "))
                    {
                        HTTPrequest = HTTPrequest.Replace(" ", "%20");
                    }
                    response = _xmlObjects.RawHttpGetRequest(HTTPrequest);
					
					if (response != null)
                    {
						if (response.ResponseBuffer != null)
						{
							int size = response.ResponseBuffer.Length;
							using (FileStream fs = new FileStream(filenametoSave, FileMode.Create, FileAccess.Write))
							{
								fs.Write( response.ResponseBuffer, 0, size);
								fs.Close();
								OSUtils.SetEveryoneFullAccessFileSecurity(filenametoSave);
							}

							status = true;

							// there is a special case of the wireless.js - add javascript error handling
							if (filenametoSave.Contains("wireless.js"))
							{
								AddSilentErrorToWirelessJs(filenametoSave);

							}

							Convert2LocalReferences(filenametoSave);

							// if we got file display but do not think we are connected, set it
							if ((_isConnected == false) &&  ((int)response.ResponseCode != 904))
							{
								_isConnected = true;
								DeviceConnectionState(_device.DevGuid,ServiceCommunicator.ConnectionState.CONNECTED);	
								_view._connected = _isConnected;
							}
						}
						else if (response != null)
						{
							_400Err = HandleError(uri, filenametoSave, HTTPrequest, response);

						}
					} // response !=null
                }
                catch (Exception e)
                {
                    DebugOutput.WriteLine("GetRequest :: Exception caught in GetRequest: {0} {1}", DebugOutput.minimal, new object[] {e.Message, e.StackTrace});
                    // not retrieved, so get it again next time
                    _filesRetrieved.Remove(filenametoSave);
                }
			} // not in filesretrieved
			else
			{
				// if its in the error list display it
				if ( _isConnected && _errorList.ContainsKey(uri))
				{
					DisplayError(uri);
				}
				else
				{
					DebugOutput.WriteLine ("GetRequest :: Already retrieved file : {0}", DebugOutput.verbose, new object[] {uri});
				}
				// set it to true otherwise we cannnot navigate back through the cached pages because if
				// Not able to find a page and have displayed it once before the user will not be able to navigate back to it because
				// the GetRequest will return being false from this else.  After all this is coming from the cache return it.
				// this error will be displayed when view calls this guy.
				status = true;
			}

			//check to retry
			if (_400Err)
			{
				//check if need password
				if (_pwd != string.Empty && _xmlObjects.Password != _pwd)
				{
					_xmlObjects.Password = _pwd;
					if (_filesRetrieved.Contains(filenametoSave))
					{
						_filesRetrieved.Remove(filenametoSave);
					}
					// The file is unmarked first, otherwise the retry would return from the cache
					// branch without sending anything.
					status = GetRequest(uri, filenametoSave);
				}
			}
			else
			{
				DisplayError(uri); // hide it
			}
			return status;
		}

		/// <summary>
		/// Fetches every link of a cached page recursively, plus the images named in linked css.
		/// Links without the device prefix are treated as relative to it. A failed fetch is skipped
		/// while connected. When disconnected, the page is unmarked as parsed, so a later call
		/// starts over, and that loop stops; in the css branch only the image loop ends and the
		/// link loop goes on.
		/// </summary>
		public void ParseWebPages(string filetoParse)
		{
			//save this file
			DebugOutput.WriteLine ("ParseWebPages :: _filesParsed *1* --> Adding {0}", DebugOutput.verbose, new object[] {filetoParse});
			// Marked first, so a link back to this page is not parsed again and the recursion
			// ends.
			_filesParsed.Add(filetoParse);
			DebugOutput.WriteLine ("ParseWebPages :: Parsing file : {0}", DebugOutput.verbose, new object[] {filetoParse});

			HtmlParse p = new HtmlParse(filetoParse);
			if (p != null)
			{
				foreach (string uri in p.Links)
				{
					string href= string.Empty;
					if (uri.StartsWith(HPDEVICE))
					{
						href = uri;
					}
					else
					{
						href = HPDEVICE + uri;
					}
					DebugOutput.WriteLine("ParseWebPages ::        Link : {0}", DebugOutput.verbose, new object[] {href});
					string filename = Path.Combine(_masterFolder, GetFileNameFromURI(href, ""));
					if (_pwd != string.Empty)
					{
						_xmlObjects.Password = _pwd;
					}

					if (GetRequest(href, filename) == false)
					{
						DebugOutput.WriteLine("ParseWebPages :: Error getting web page : {0}", DebugOutput.minimal, new object[] {href})  ; 
						filename = string.Empty;
						if (_isConnected == true)
						{
							continue;
						}
						else 
						{
							_filesParsed.Remove(filetoParse);
							break;
						}
					}

					if (filename.EndsWith(@"html"))
					{
						if (_filesParsed.Contains(filename) == false)
						{
							ParseWebPages(filename);
							Convert2LocalReferences(filename);
						}
						else
						{
							DebugOutput.WriteLine ("ParseWebPages :: Already Parsed file *3* : {0}", DebugOutput.verbose, new object[] { filename });
						}
					}
					
					else if (filename.EndsWith("css"))
					{
						CssParse cp = new CssParse(filename);
						if (cp != null)
						{
							foreach (string img in cp.Images)
							{
								string imgUri = string.Empty;
								if (img.StartsWith(HPDEVICE))
								{
									imgUri = img;
								}
								else
								{
									imgUri = HPDEVICE + img;
								}
								DebugOutput.WriteLine("ParseWebPages ::        Img : {0}", DebugOutput.verbose, new object[] {imgUri});
								string imgfilename = Path.Combine(_masterFolder, GetFileNameFromURI(imgUri, ""));
								// HP reported error
								if (_pwd != string.Empty)
								{
									_xmlObjects.Password = _pwd;
								}

								if (GetRequest(imgUri, imgfilename) == false)
								{
									DebugOutput.WriteLine("ParseWebPages :: Error getting image : {0}", DebugOutput.minimal, new object[] {imgUri})  ; 
									imgfilename = string.Empty;
									if (_isConnected == true)
									{
										continue;
									}
                                    else
                                    {
                                        _filesParsed.Remove(filetoParse);
                                        break;
                                    }

								} 
							} // end foreach Img in cp.Imgs
						} // cp != null
					} // .css
				} // end foreach

				// References are only mapped to file names, which creates folders and records html
				// mappings, but nothing is downloaded.
				foreach (string reference in p.References)
				{
					string refcssimgs= string.Empty;
					if ((!reference.StartsWith(HTTP)) && ( !reference.StartsWith(HTTPS)))
					{
						refcssimgs = HPDEVICE + reference;
						DebugOutput.WriteLine("ParseWebPages ::        Reference (No GET) : {0}", DebugOutput.verbose, new object[] {refcssimgs});
						string refcssimgsFilename = GetFileNameFromURI(refcssimgs, "");
						
						DebugOutput.WriteLine("ParseWebPages ::        Filename (No GET): {0}", DebugOutput.verbose, new object[] {refcssimgsFilename});
					}
				} // end references
			} // end Parseweb pages
		} // end parseWebPages


		//  turn the cached file into a uri	  
		public string GetURIfromFilename(string filename)
		{
			string uri = filename;

			if (!_masterFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				_masterFolder = _masterFolder + Path.DirectorySeparatorChar.ToString();
			}
			if (uri.Contains(_masterFolder))
			{
				uri = uri.Replace(_masterFolder, "");
			}
			//just find it
			string value= string.Empty;
			string retUri = string.Empty;
			IDictionaryEnumerator ide = _uriFileHash.GetEnumerator();
			while (ide.MoveNext())
			{
				string key = (string) ide.Key;
				value = (string) ide.Value;
				if (value != string.Empty)
				{
					if (uri == value)
					{
						retUri = key;
						break;
					}
				}
			}
			if (retUri == string.Empty)
			{
				DebugOutput.WriteLine ("GetURIfromFilename :: uri is empty", DebugOutput.detailed);
				if (!uri.StartsWith(HPDEVICE))
				{
					retUri = HPDEVICE;
				}
				retUri += uri;
			}

			DebugOutput.WriteLine ("GetURIfromFilename :: converts {0} to {1}", DebugOutput.verbose, new object[] { filename, retUri });

			return retUri;
		}

		/// <summary>
		/// Rewrites an html page so quoted request uris point at their cache files. Example:
		/// mapping "/hp/device/a.html?x=1" turns "\"a.html?x=1\"" into "\"a.html_x=1.html\"". The
		/// form ending in a backslash and quote is rewritten too, covering escaped quotes inside
		/// script. The file is written only when something changed.
		/// </summary>
		public void Convert2FinalReferences(string filename)
		{
			if (Path.GetExtension(filename) != ".html")
			{
				return;
			}

			bool write = false;

			DebugOutput.WriteLine("Convert2FinalReferences :: - {0}", DebugOutput.verbose, new object[] {filename});

			string s = string.Empty;
			using (StreamReader sr = new StreamReader(filename))
			{
				s = sr.ReadToEnd();
			}

			string newBuff = s;

			IDictionaryEnumerator ide = _uriFileHash.GetEnumerator();
			while (ide.MoveNext())
			{
				string key = (string)ide.Key;
				string KeyEscSlashn = string.Empty;
				// The device prefix was already stripped from the page by Convert2LocalReferences,
				// so the keys must lose it to match.
				if (key.Contains(HPDEVICE))
				{
					key = key.Replace(HPDEVICE, "");
				}
				if (!key.StartsWith(QUOTES))
				{
					// may or may have the quotes at the beginning
					string temp = key;
					key = QUOTES + temp + QUOTES;
					KeyEscSlashn = QUOTES + temp + ENDSLASH + QUOTES;
				}
				string value = (string) ide.Value;
				string ValueEscSlashn = string.Empty;
				if (!value.StartsWith(QUOTES))
				{
					// may or may have the quotes at the beginning
					string temp = value;
					value = QUOTES + temp + QUOTES;
					ValueEscSlashn = QUOTES + temp + ENDSLASH + QUOTES;
				}

				if (value != string.Empty)
				{
					if (newBuff.Contains(key)) { newBuff = newBuff.Replace(key, value);}
					if (newBuff.Contains(KeyEscSlashn)) { newBuff = newBuff.Replace(KeyEscSlashn, ValueEscSlashn);}
				}
				
			}// end while

			if (s != newBuff)
			{
				write = true;
			}
			if (write)
			{
				using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
				{
					byte[] info = new UTF8Encoding(true).GetBytes(newBuff);
					fs.Write(info, 0, info.Length);
					fs.Close();
					OSUtils.SetEveryoneFullAccessFileSecurity(filename);
				}
			} // end write to file

		} // end Convert2FinalReferences
		

		/*
		 * File name parameter wireless.js
		 */
		public void AddSilentErrorToWirelessJs(string filename)
		{
			if (!filename.Contains(@"wireless.js"))
			{
				return;
			}
			bool write = false;
			DebugOutput.WriteLine("AddSilentErrorToWirelessJs :: {0}", DebugOutput.verbose, new object[] { filename });
			string s = string.Empty;
			// first read the whole file in
			using (StreamReader sr = new StreamReader(filename))
			{
				s = sr.ReadToEnd();
			}
			string newBuff = s;

			// check if the silent mode is already there

			if (!s.Contains(SILENTERRORHANDLER))
			{
				string uri = string.Empty;
				CErrorData devError = _view._showError;
				if (devError.errCode == 400)
				{
					uri = devError.errUri;
					// replace the HTML new line char as it is not good for Javascript
					if (uri.Contains(NEWLINERETURN))
					{
						uri = uri.Replace(NEWLINERETURN, ESCAPESLASHNPLUSQUOTE);
					}
						
				}
				// I didn't find the silent error handler so append it

				write = true;
				string SilentErrorFunction = SILENTERRORHANDLER;
				SilentErrorFunction += ALERTSTART;
				SilentErrorFunction +=  QUOTES + uri + QUOTES;
				SilentErrorFunction += ALERTEND;
				SilentErrorFunction += RETURNTRUE;
				SilentErrorFunction += ONERROR;

				newBuff = SilentErrorFunction + newBuff;
			}

			if (write)
			{
				using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
				{
					byte[] info = new UTF8Encoding(true).GetBytes(newBuff);
					fs.Write(info, 0, info.Length);
					fs.Close();
					OSUtils.SetEveryoneFullAccessFileSecurity(filename);
				}
			} // end write to file

		} // end AddSilentHandler

		/// <summary>
		/// Prepares a downloaded html page for local display, writing only if a change was made.
		/// Every device prefix is stripped so links resolve inside the cache folder. The web mark
		/// is added once, a UTF-8 meta tag goes after "&lt;head&gt;" when the page has no meta tag,
		/// and the refresh icon link gets REFRESH_REQUEST. Each step checks first, so running twice
		/// changes nothing more.
		/// </summary>
		public void Convert2LocalReferences(string filename)
		{
			if (Path.GetExtension(filename) != ".html")
			{
				return;
			}
			bool write = false;
			DebugOutput.WriteLine("Convert2LocalReferences :: {0}", DebugOutput.verbose, new object[] { filename });

			// check for mark of the web
			string s = string.Empty;

			// first read the whole file in
			using (StreamReader sr = new StreamReader(filename))
			{
				s = sr.ReadToEnd();
			}

			if (s.Contains(HPDEVICE))
			{
				write = true;
				s = s.Replace(HPDEVICE, "");
			}
			if (!s.StartsWith(MOTW))
			{
				write = true;
				s = MOTW + s;
			}

			// to support encoding into UFT8 no matter what the device sends.
			if (!s.Contains("<meta "))
			{
				write = true;
				s = s.Replace("<head>", "<head>" + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />");
			}

			// to fix refresh control.
			if (!s.Contains(REFRESH_REQUEST) && s.Contains("\"><img src=\"icon_refresh.gif\""))
			{
				write = true;
				s = s.Replace("\"><img src=\"icon_refresh.gif\"", "&DeviceRefreshClicked\"><img src=\"icon_refresh.gif\"");
			}

			if (write)
			{
				using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
				{
					byte[] info = new UTF8Encoding(true).GetBytes(s);
					fs.Write(info, 0, info.Length);
					fs.Close();
					OSUtils.SetEveryoneFullAccessFileSecurity(filename);
				}
			} // end write to file

		} // end Convert2LocalReferences



		/*  Parse the device response
		 *  HP-ChaiHTTPServer at <a href="file:///tmp/hpjsadminpq/hp/device">file:///tmp/hpjsadminpq/hp/device</a>@Port 13*/
		private string GetURIFromResponse(string responseBuffer)
		{
			string result = responseBuffer;

			if (result.Contains(HPDEVICE))
			{
				result = result.Substring(result.IndexOf(HPDEVICE));

			}
			DebugOutput.WriteLine("GetURIFromResponse :: converts {0}  to {1}", DebugOutput.verbose, new object[] { responseBuffer, result });

			return result;
		}

		#endregion Methods


		#region Properties

		public bool Networked
		{
			get { return _isNetworked; }
			set { _isNetworked = value; }
		}

		/// <summary>
		/// Setting this changes only the local flag, not the view's connection flag.
		/// </summary>
		public bool Connected
		{
			get { return _isConnected; }
			set { _isConnected = value; }
		}

		public bool DisplayingOldPages
		{
			get{return _displayingOldPages;}
			set{_displayingOldPages = value;}
		}

		public bool DisplayingWebProxy
		{
			get {return _displayingWebProxy;}
			set {_displayingWebProxy = value;}
		}

		#endregion Properties

		#endregion Accessors

		#region MembersOfIToolboxProxyExeSide

		/// <summary>
		/// Maps the refresh link back to the plain start page and empties the retrieved, parsed and
		/// to-parse lists, so every file is downloaded and parsed again. The uri-to-file map and
		/// the error table are kept.
		/// </summary>
		public string ForceRefresh(string uri)
		{
			string retUri = uri;
			// test for the special case
			if (uri == HPDEVICE + GetInitialPageRequest() + REFRESH_REQUEST)
			{
				retUri = HPDEVICE + GetInitialPageRequest();
			}

			// remove all of the files retrieved and parsed
			_filesRetrieved.Clear();
			_filesParsed.Clear();
			_filesToParse.Clear();
			return retUri;
		}

		#endregion MembersOfIToolboxProxyExeSide


		#region Event handlers
		/*
		 * Device Connection State changed, maybe to connected or disconnected
		 */
		private void DeviceConnectionState(string DeviceGuid, ServiceCommunicator.ConnectionState Connection)
		{
			DebugOutput.WriteLine("DeviceConnectionState :: DeviceGuid {0}  to ConnectionState {1}", DebugOutput.verbose, new object[] { DeviceGuid, Connection});
			bool state = false;
			if (Connection == ServiceCommunicator.ConnectionState.CONNECTED)
			{
				state = true;
			}

			if (_device.DevGuid.Equals(DeviceGuid))
			{
				_view._connected = state;
				_isConnected = state;
			}
		}

		#endregion Event handlers
	}  //end ToolboxProxy
} // end namespace
