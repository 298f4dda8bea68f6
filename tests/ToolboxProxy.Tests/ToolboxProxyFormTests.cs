/*
 * Drives ToolboxProxyForm and ToolboxProxyPresenter against a SampleLaserJetService that serves a
 * private copy of the SampleDevice pages. The form fetches device pages through the service and
 * stores them in a per-port cache folder under CommonApplicationData, rewriting their links to
 * cache file names, then shows the cached file. A click or a post comes back as a cache path or
 * URI, which the presenter maps to the device again. AnsweredProxyForm replaces the save and
 * password dialogs. xUnit builds a new test class instance per test, so the constructor and
 * Dispose give each test its own pages, port and cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Com.HP.App.HPToolkit;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.EVRARIA.ToolboxProxy;
using Com.HP.EVRARIA.ToolboxProxyLib;
using Xunit;

namespace ToolboxProxy.Tests
{
    /// <summary>
    /// The proxy window with its dialogs answered by the test.
    /// </summary>
    internal class AnsweredProxyForm : ToolboxProxyForm, IToolboxProxyDataView
    {
        /// <summary>
        /// SaveFile returns this as the chosen target; it stays empty until a test sets it.
        /// </summary>
        public string SavePath = string.Empty;
        public int PasswordAsked;
        public readonly Queue<string> Passwords = new Queue<string>();
        public readonly List<int> FileSetOnThreads = new List<int>();

        public AnsweredProxyForm(ClientDevice device, IHPLaserJetService hsc) : base(device, hsc)
        {
        }

        public override string SaveFile(string uri, string filename)
        {
            return SavePath;
        }

        /// <summary>
        /// Answers every prompt with the user admin, reports it as accepted and counts each call.
        /// </summary>
        protected override bool AskPassword(out string user, out string password)
        {
            PasswordAsked++;
            user = "admin";
            password = Passwords.Count > 0 ? Passwords.Dequeue() : "secret";
            return true;
        }

        /// <summary>
        /// Records the thread that the presenter sets the file shown from.
        /// </summary>
        string IToolboxProxyDataView._file
        {
            // Because the class lists IToolboxProxyDataView again, calls through that interface
            // reach this explicit implementation, while access through the class type goes to the
            // inherited _file.
            get { return _file; }
            set
            {
                FileSetOnThreads.Add(Thread.CurrentThread.ManagedThreadId);
                _file = value;
            }
        }
    }

    public class ToolboxProxyFormTests : IDisposable
    {
        /// <summary>
        /// Cache names of the status page and of the supplies page it links to; GetFileNameFromURI
        /// derives them as traced in FileNamesMapUrisIntoTheCacheAndBack.
        /// </summary>
        private const string StatusFile = "info_deviceStatus.html_tab=Status-menu=DevStatus.html";
        private const string SuppliesFile = "info_supplies.html_tab=Status-menu=Supplies.html";

        /// <summary>
        /// Shared by all instances and incremented atomically, so each test gets a port name, and
        /// with it a cache folder, of its own.
        /// </summary>
        private static int s_port;

        private readonly string _pages;
        private readonly string _cache;
        private readonly SampleLaserJetService _service;
        private readonly ClientDevice _device;
        private readonly AnsweredProxyForm _form;

        public ToolboxProxyFormTests()
        {
            _pages = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(_pages);
            // The pages are copied so tests can append to them or move the folder away without
            // touching the originals beside the assembly.
            string samples = Path.Combine(Path.GetDirectoryName(typeof(ToolboxProxyForm).Assembly.Location), "SampleDevice");
            foreach (string file in Directory.GetFiles(samples))
            {
                File.Copy(file, Path.Combine(_pages, Path.GetFileName(file)));
            }

            string port = "TESTUSB" + Interlocked.Increment(ref s_port);
            _cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HP\\HPEWSProxy\\" + port);
            _service = new SampleLaserJetService(_pages, string.Empty);
            _device = new ClientDevice { FriendlyName = "Sample USB Printer", DriverName = "Sample USB Driver", PortName = port, DevGuid = port, IsConnected = true, DeviceList = _service };
            _form = new AnsweredProxyForm(_device, _service);
        }

        public void Dispose()
        {
            // The form is disposed first, then the folders it wrote to and read from are removed.
            _form.Dispose();
            Directory.Delete(_cache, true);
            Directory.Delete(_pages, true);
        }

        private string Cached(string name)
        {
            return Path.Combine(_cache, name);
        }

        /// <summary>
        /// Appends a marker to a device page, so a later fetch can be told apart from the copy
        /// already cached.
        /// </summary>
        private void ChangePage(string name, string marker)
        {
            File.AppendAllText(Path.Combine(_pages, name), "<p>" + marker + "</p>");
        }

        [Fact]
        public void TheFirstPageIsCachedWithWhatItLinksAndItsLinksPointAtTheCache()
        {
            // Showing the form loads the status page, which is cached together with its
            // stylesheet, its image and the linked supplies page; its links are rewritten to the
            // bare cache names.
            _form.Show();

            Assert.Equal(Cached(StatusFile), _form._url);
            Assert.True(File.Exists(Cached("hp_style.css")));
            Assert.True(File.Exists(Cached("hp_logo.gif")));
            Assert.True(File.Exists(Cached(SuppliesFile)));
            string status = File.ReadAllText(Cached(StatusFile));
            Assert.Contains("<iframe src=\"" + SuppliesFile + "\">", status);
            Assert.Contains("<a href=\"" + SuppliesFile + "\">", status);
            Assert.Contains("href=\"hp_style.css\"", status);
        }

        [Fact]
        public void AClickOnALinkShowsTheCachedPageOfThatLink()
        {
            _form.Show();
            ChangePage("info_supplies.html", "Cyan cartridge: 10%");

            // A cache path from the browser is mapped back to the device page and fetched again,
            // so the marker shows up in the cached copy.
            _form.ShowPage(Cached(SuppliesFile), string.Empty);

            Assert.Equal(Cached(SuppliesFile), _form._file);
            Assert.Contains("Cyan cartridge: 10%", File.ReadAllText(Cached(SuppliesFile)));
        }

        [Fact]
        public void AFormPostShowsThePageAtTheLocationAndItsRefreshTimerFetchesItAgain()
        {
            _form.Show();
            // The Refresh part of the location is dropped from the answer's cache name, and the
            // field is percent-encoded: a space becomes %20 and an ampersand %26.
            _form.SubmitForm("set_config.html?tab=Settings&Refresh=200",
                new[] { new KeyValuePair<string, string>("DeviceName", "Front desk & hall") });

            string answer = Cached("set_config.html_tab=Settings.html");
            Assert.Equal("DeviceName=Front%20desk%20%26%20hall", _service.PostedData);
            Assert.Equal(answer, _form._file);

            ChangePage("set_config.html", "Saved");
            // Pumps messages with DoEvents for up to 100 rounds of 20 ms, about two seconds, so
            // work the form posts to this thread can run, until the shown file has been set
            // through the view interface.
            for (int i = 0; i < 100 && _form.FileSetOnThreads.Count == 0; i++)
            {
                Thread.Sleep(20);
                Application.DoEvents();
            }
            _form.ShowPage(Cached(StatusFile), string.Empty);

            // The shown file was set on the test thread, the one that created the window.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, _form.FileSetOnThreads[0]);
            Assert.Contains("Saved", File.ReadAllText(answer));
        }

        [Fact]
        public void A401AsksForThePasswordAndThenShowsThePage()
        {
            _form.Show();
            // A password on the service makes it answer 401; the default answer secret then gets
            // the page through and leaves no error code.
            _service.Password = "secret";
            ChangePage("info_deviceStatus.html", "Sleep mode");

            _form.ShowPage(Cached(StatusFile), string.Empty);

            Assert.Equal(1, _form.PasswordAsked);
            Assert.Equal(0, _form._showError.errCode);
            Assert.Contains("Sleep mode", File.ReadAllText(Cached(StatusFile)));
        }

        [Fact]
        public void AWrongPasswordEndsAsA401AndTheRightOneShowsTheNextPage()
        {
            _form.Show();
            _service.Password = "secret";
            _form.Passwords.Enqueue("wrong");

            _form.ShowPage(Cached(StatusFile), string.Empty);

            // The one queued wrong answer is tried once and the 401 is kept as the error, while
            // the window stays open.
            Assert.Equal(401, _form._showError.errCode);
            Assert.False(_form.IsDisposed);

            ChangePage("info_deviceStatus.html", "Sleep mode");
            _form.ShowPage(Cached(StatusFile), string.Empty);

            // The next page asks again and the default answer succeeds, which makes two asks in
            // all.
            Assert.Equal(2, _form.PasswordAsked);
            Assert.Equal(0, _form._showError.errCode);
            Assert.Contains("Sleep mode", File.ReadAllText(Cached(StatusFile)));
        }

        [Fact]
        public void AFormPostRefusedWithThePasswordTheWindowHoldsEndsAndTheNextOneGoesThrough()
        {
            _form.Show();
            _service.Password = "secret";
            // The window first gets through with secret, then the service's password changes, so
            // the post is refused with the password the window holds; nothing is posted and the
            // window stays open.
            _form.ShowPage(Cached(StatusFile), string.Empty);
            _service.Password = "changed";
            KeyValuePair<string, string>[] fields = { new KeyValuePair<string, string>("DeviceName", "Hall printer 3") };

            _form.SubmitForm("set_config.html?tab=Settings", fields);

            Assert.False(_form.IsDisposed);
            Assert.Null(_service.PostedData);

            _service.Password = "secret";
            _form.SubmitForm("set_config.html?tab=Settings", fields);

            Assert.Equal("DeviceName=Hall%20printer%203", _service.PostedData);
        }

        [Fact]
        public void ACertificateLinkIsSavedWhereTheWindowSaid()
        {
            _form.Show();
            _form.SavePath = Path.Combine(_pages, "saved.cer");

            // A certificate link is not shown but saved, byte for byte, to the path SaveFile
            // gives, and the status page stays the shown file.
            _form.ShowPage(Cached("device_cert.cer"), string.Empty);

            Assert.Equal(File.ReadAllBytes(Path.Combine(_pages, "device_cert.cer")), File.ReadAllBytes(_form.SavePath));
            Assert.Equal(Cached(StatusFile), _form._file);
        }

        [Fact]
        public void ADeviceThatGoesAwayGives904()
        {
            _form.Show();
            Directory.Move(_pages, _pages + ".gone");

            _form.ShowPage(Cached(SuppliesFile), string.Empty);
            // The folder is moved back before the asserts, so Dispose can delete it even when an
            // assert fails.
            Directory.Move(_pages + ".gone", _pages);

            // A failed fetch marks the device disconnected and shows error code 904.
            Assert.False(_form._connected);
            Assert.Equal(904, _form._showError.errCode);
        }

        [Fact]
        public void StoppingTheServiceClosesTheWindow()
        {
            _form.Show();
            _service.Stop();
            Assert.True(_form.IsDisposed);
        }

        [Fact]
        public void FileNamesMapUrisIntoTheCacheAndBack()
        {
            ToolboxProxyPresenter presenter = new ToolboxProxyPresenter(_form, _device, _service);

            // Example: ?tab=Status&amp;menu=DevStatus becomes _tab=Status-menu=DevStatus after the
            // page name, with .html appended. The escaped %3f and %26 of the next line map the
            // same way, and GetURIfromFilename puts cache names back under /hp/device/.
            Assert.Equal(StatusFile, presenter.GetFileNameFromURI("/hp/device/info_deviceStatus.html?tab=Status&amp;menu=DevStatus", ""));
            Assert.Equal("page.html_a=1-b=2.html", presenter.GetFileNameFromURI("/hp/device/page.html%3fa=1%26b=2", ""));
            Assert.Equal("/hp/device/info_deviceStatus.html?tab=Status&amp;menu=DevStatus", presenter.GetURIfromFilename(Cached(StatusFile)));
            Assert.Equal("/hp/device/images/logo.gif", presenter.GetURIfromFilename(Cached("images/logo.gif")));

            // Parent-folder steps in a URI must not lead out of the cache: no folder is made above
            // it, and the name combined with the cache path stays inside.
            string outside = presenter.GetFileNameFromURI("/hp/device/../../escaped/page.html", "");
            Assert.False(Directory.Exists(Path.Combine(_cache, "..", "..", "escaped")));
            Assert.StartsWith(_cache + Path.DirectorySeparatorChar, Path.GetFullPath(Path.Combine(_cache, outside)));
        }

        [Fact]
        public void MassageURIAndForceRefreshGiveTheDeviceUri()
        {
            ToolboxProxyPresenter presenter = new ToolboxProxyPresenter(_form, _device, _service);

            // A file: URI is cut down to its device path, and a relative one is left as it is;
            // ForceRefresh removes a trailing DeviceRefreshClicked parameter and leaves other URIs
            // unchanged.
            Assert.Equal("/hp/device/page.html?a=1", presenter.MassageURI("file:///C:/hp/device/page.html?a=1"));
            Assert.Equal("set_config.html?tab=Settings", presenter.MassageURI("set_config.html?tab=Settings"));
            Assert.Equal("/hp/device/info_deviceStatus.html?tab=Status&menu=DevStatus",
                presenter.ForceRefresh("/hp/device/info_deviceStatus.html?tab=Status&menu=DevStatus&DeviceRefreshClicked"));
            Assert.Equal("/hp/device/page.html", presenter.ForceRefresh("/hp/device/page.html"));
        }
    }
}
