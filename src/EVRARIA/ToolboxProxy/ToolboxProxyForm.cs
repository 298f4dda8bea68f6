/*
 * A window with a WebBrowser and a status label that shows a device's pages as local files fetched
 * by ToolboxProxyPresenter. ShowPage asks the presenter for a file, retries once with credentials
 * after a 401, and hands the result to ShowFile, which navigates the browser. Navigations the user
 * starts are cancelled and sent through ShowPage, while _navigatingToFile lets the form's own
 * navigations through. After each page load, submit buttons are hooked so that a form's fields go
 * to the presenter as url-encoded post data instead of through the browser's own submit. _file and
 * CloseUI move their work onto the UI thread when called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Com.HP.App.HPToolkit;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.EVRARIA.ToolboxProxyLib;

namespace Com.HP.EVRARIA.ToolboxProxy
{
    /// <summary>
    /// The proxy window: shows a device's pages, fetched and cached by the presenter.
    /// </summary>
    public class ToolboxProxyForm : Form, IToolboxProxyDataView
    {
        #region Fields

        private readonly WebBrowser _browser;
        private readonly Label _status;
        private readonly ToolboxProxyPresenter _presenter;
        private string _shownFile = string.Empty;
        /// <summary>
        /// Set by ShowFile just before Navigate, so the Navigating handler lets that one navigation
        /// through.
        /// </summary>
        private bool _navigatingToFile;

        #endregion

        #region Constructor

        public ToolboxProxyForm(ClientDevice device, IHPLaserJetService hsc)
        {
            // These are set before the presenter is created, so the view's members are not null
            // when it is handed over below.
            _url = string.Empty;
            _showError = new CErrorData();

            Text = "ToolboxProxy - " + device.FriendlyName;
            ClientSize = new Size(1024, 768);
            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            _browser.Navigating += new WebBrowserNavigatingEventHandler(_browser_Navigating);
            _browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(_browser_DocumentCompleted);
            _status = new Label();
            _status.Dock = DockStyle.Bottom;
            Controls.Add(_browser);
            Controls.Add(_status);

            // The presenter is created last, once the browser and label exist.
            _presenter = new ToolboxProxyPresenter(this, device, hsc);
        }

        #endregion

        #region MembersOfIToolboxProxyDataView

        public string _url { get; set; }

        /// <summary>
        /// The file shown; setting it from another thread shows the file on the UI thread.
        /// </summary>
        public string _file
        {
            get { return _shownFile; }
            set
            {
                if (InvokeRequired)
                {
                    // BeginInvoke queues the call and returns at once, so the getter returns the
                    // new file only after ShowFile has run on the UI thread.
                    BeginInvoke(new Action<string>(ShowFile), value);
                }
                else
                {
                    ShowFile(value);
                }
            }
        }

        public bool _connected { get; set; }

        public CErrorData _showError { get; set; }

        /// <summary>
        /// Only the file-name part of filename is preset in the dialog; cancelling returns an empty
        /// string.
        /// </summary>
        public virtual string SaveFile(string uri, string filename)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.FileName = Path.GetFileName(filename);
                return (dialog.ShowDialog(this) == DialogResult.OK) ? dialog.FileName : string.Empty;
            }
        }

        public bool CloseUI()
        {
            if (InvokeRequired)
            {
                // BeginInvoke does not block the caller, and true is returned either way, before
                // the window has actually closed.
                BeginInvoke(new MethodInvoker(Close));
            }
            else
            {
                Close();
            }
            return true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Asks for the device's user and password.
        /// </summary>
        protected virtual bool AskPassword(out string user, out string password)
        {
            using (Form dialog = new Form())
            {
                TextBox userBox = new TextBox() { Dock = DockStyle.Top, Text = "admin" };
                TextBox passwordBox = new TextBox() { Dock = DockStyle.Top, UseSystemPasswordChar = true };
                Button ok = new Button() { Dock = DockStyle.Bottom, Text = "OK", DialogResult = DialogResult.OK };
                dialog.Text = "Password";
                dialog.ClientSize = new Size(300, 90);
                // Docking runs from the last added control back: ok docks to the bottom first,
                // then userBox to the top, then passwordBox below it.
                dialog.Controls.AddRange(new Control[] { passwordBox, userBox, ok });
                dialog.AcceptButton = ok;
                bool answered = dialog.ShowDialog(this) == DialogResult.OK;
                // The boxes are read even when the dialog was cancelled; the returned flag tells
                // the caller whether to use them.
                user = userBox.Text;
                password = passwordBox.Text;
                return answered;
            }
        }

        /// <summary>
        /// Shows a cached file in the browser.
        /// </summary>
        private void ShowFile(string file)
        {
            // A null or empty file, such as from a failed fetch, leaves the current page on
            // screen.
            if (String.IsNullOrEmpty(file))
            {
                return;
            }
            _shownFile = file;
            _url = file;
            _navigatingToFile = true;
            _browser.Navigate(file);
        }

        /// <summary>
        /// Hands a form's submit to the presenter, its fields url-encoded.
        /// </summary>
        internal void SubmitForm(string action, IEnumerable<KeyValuePair<string, string>> fields)
        {
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> field in fields)
            {
                // EscapeDataString encodes a space as %20, not '+'; for example, the field "name"
                // with value "a b" gives "name=a%20b".
                pairs.Add(Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(field.Value));
            }
            // The joined pairs go in as data, so the presenter posts them to the action uri.
            ShowPage(action, String.Join("&", pairs.ToArray()));
        }

        /// <summary>
        /// Shows the page at uri, or the answer to the data posted to it, asking for the password on a 401.
        /// </summary>
        internal void ShowPage(string uri, string data)
        {
            // A fresh CErrorData makes sure only an error reported during this fetch is examined
            // below.
            _showError = new CErrorData();
            string file = _presenter.GetWebPageFromUrl(uri, data, false);

            string user;
            string password;
            // The retry happens once, and only for a displayed 401 that the user answered with OK;
            // an error on the retry ends up in the status bar.
            if (_showError.errCode == 401 && _showError.errDisplayed && AskPassword(out user, out password))
            {
                // For example, user "admin" with password "abc" is sent as
                // "Authorization=admin:abc".
                _presenter.SetUserData("Authorization=" + user + ":" + password);
                _showError = new CErrorData();
                file = _presenter.GetWebPageFromUrl(uri, data, false);
            }

            // For example, error 404 on uri "/x" shows "Error 404: /x"; with no error the label is
            // cleared.
            _status.Text = (_showError.errCode == 0) ? string.Empty : String.Format("Error {0}: {1}", _showError.errCode, _showError.errUri);
            ShowFile(file);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The first page is fetched here rather than in the constructor, once the window
            // exists and can own the password dialog.
            ShowPage(string.Empty, string.Empty);
        }

        #endregion

        #region Event handlers

        private void _browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // This lets through the form's own navigation and any navigation while a page is still
            // loading; both cases clear the flag.
            if (_navigatingToFile || _browser.ReadyState != WebBrowserReadyState.Complete)
            {
                _navigatingToFile = false;
                return;
            }
            e.Cancel = true;
            // A file url is passed as its local path, and any other url as its original string.
            ShowPage(e.Url.IsFile ? e.Url.LocalPath : e.Url.OriginalString, string.Empty);
        }

        private void _browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // DocumentCompleted can fire for each frame, so forms are hooked only once the whole
            // page is complete.
            if (_browser.ReadyState != WebBrowserReadyState.Complete)
            {
                return;
            }
            foreach (HtmlElement form in _browser.Document.Forms)
            {
                // Each click handler captures its own form through this local.
                HtmlElement submitted = form;
                foreach (HtmlElement button in form.All)
                {
                    if (button.GetAttribute("type").ToLowerInvariant() == "submit")
                    {
                        button.Click += delegate(object s, HtmlElementEventArgs args)
                        {
                            // Setting ReturnValue to false cancels the browser's own submit, so
                            // the request goes through the presenter instead.
                            args.ReturnValue = false;
                            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
                            foreach (HtmlElement element in submitted.All)
                            {
                                string name = element.GetAttribute("name");
                                // Only named INPUT, SELECT and TEXTAREA elements are sent, with
                                // their values read at click time; TagName is compared in upper
                                // case.
                                if (name.Length > 0 && (element.TagName == "INPUT" || element.TagName == "SELECT" || element.TagName == "TEXTAREA"))
                                {
                                    fields.Add(new KeyValuePair<string, string>(name, element.GetAttribute("value")));
                                }
                            }
                            DebugOutput.WriteLine("ToolboxProxyForm :: submit {0}", DebugOutput.detailed, submitted.GetAttribute("action"));
                            SubmitForm(submitted.GetAttribute("action"), fields);
                        };
                    }
                }
            }
        }

        #endregion
    }
}
