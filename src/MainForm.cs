/*
 * Builds the agent's window (a settings grid, a button row, the request list above a details pane,
 * and a status line) and fills it from Program.settings, Program.gwApi and Program.certUpd. Edits
 * stay in the controls until ApplySettings copies them back, and both saving and login call it
 * first. Reloading, processing, the test run and the ten-second auto timer all go through Run. Run
 * lets one operation proceed at a time through the busy flag and then redraws the list from docs.
 * Events raised by the certificate updater and the gateway API reach the controls through
 * BeginInvoke.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FssAgent
{
    /// <summary>
    /// The main window: settings, the gateway login, the request list and its processing.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// The password is never copied into settings; Login passes the box's text straight to Auth
        /// on each attempt.
        /// </summary>
        TextBox tbAddress = new TextBox(), tbProject = new TextBox(), tbLogin = new TextBox(),
            tbPassword = new TextBox { UseSystemPasswordChar = true }, tbFssAddress = new TextBox();
        CheckBox cbCrypto = new CheckBox { Text = "Шифрование", AutoSize = true };
        CheckBox cbAutoProcess = new CheckBox { Text = "Автообработка", AutoSize = true };
        ComboBox cbCert = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        ComboBox cbFssCert = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        Label lCert = new Label { AutoSize = true }, lInfo = new Label { AutoSize = true };
        ListView lvDocs = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
        TextBox tbDetails = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread every 10 s. Each tick calls AutoProcess,
        /// which does nothing unless auto-processing is on and the settings are complete.
        /// </summary>
        Timer autoTimer = new Timer { Interval = 10000 };
        /// <summary>
        /// The one request list that Reload, ProcessReady, TestRequests and ShowDocs all read and
        /// replace.
        /// </summary>
        FssDocs docs = new FssDocs();
        /// <summary>
        /// Set and cleared only inside Run. Run is entered only from button clicks and timer ticks
        /// on the UI thread, so a plain bool needs no locking.
        /// </summary>
        bool busy;
        static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public MainForm()
        {
            Text = "Агент ЭЛН ФСС " + VersionChecker.version;
            Size = new Size(1000, 700);

            // Four columns, so each AddRow call (label, control, label, control) fills exactly one
            // row.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4 };
            AddRow(grid, "Адрес Welranix", tbAddress, "Проект", tbProject);
            AddRow(grid, "Логин", tbLogin, "Пароль", tbPassword);
            AddRow(grid, "Адрес ФСС", tbFssAddress, "", cbCrypto);
            AddRow(grid, "Сертификат", cbCert, "Сертификат ФСС", cbFssCert);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(cbAutoProcess);
            // Save and Login bypass Run, so they are not blocked while a list operation is busy.
            AddButton(buttons, "Сохранить", SaveSettings);
            AddButton(buttons, "Войти", Login);
            AddButton(buttons, "Обновить", () => Run(docs.Reload));
            AddButton(buttons, "Обработать", () => Run(ProcessReady));
            AddButton(buttons, "Тест", () => Run(TestRequests));

            lvDocs.Columns.Add("ID", 60);
            lvDocs.Columns.Add("Запрос", 300);
            lvDocs.Columns.Add("Статус", 120);
            lvDocs.Columns.Add("Ошибка", 450);
            lvDocs.SelectedIndexChanged += (s, e) => ShowDetails();
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(lvDocs);
            split.Panel2.Controls.Add(tbDetails);

            var status = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            status.Controls.Add(lCert);
            status.Controls.Add(lInfo);

            // Docking is laid out from the last added control to the first. Adding the Fill split
            // first lets it take only the space that the status line, grid and buttons leave, and
            // the grid, added after the buttons, sits above them.
            Controls.Add(split);
            Controls.Add(buttons);
            Controls.Add(grid);
            Controls.Add(status);

            // Filled before the handlers below are attached, so the first UpdateCert runs directly
            // on the constructing thread.
            LoadSettings();
            // OnCertChanged comes from CertUpdater's timer thread
            Program.certUpd.OnCertChanged += () =>
            {
                // BeginInvoke needs a window handle, so a change reported before the handle exists
                // is dropped; LoadSettings has already filled the certificate controls by then.
                if (IsHandleCreated)
                    BeginInvoke(new Action(UpdateCert));
            };
            Program.gwApi.OnInvalidToken += () => BeginInvoke(new Action(() => lInfo.Text = "Требуется повторный вход в Welranix"));
            autoTimer.Tick += (s, e) => AutoProcess();
            autoTimer.Start();
            // With a token loaded from the saved settings the version is checked on first show;
            // without one, Login checks it after a successful sign-in.
            Shown += async (s, e) =>
            {
                if (!string.IsNullOrEmpty(Program.gwApi.token))
                    await CheckVersion();
            };
        }

        static void AddRow(TableLayoutPanel grid, string label1, Control control1, string label2, Control control2)
        {
            grid.Controls.Add(new Label { Text = label1, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(control1);
            grid.Controls.Add(new Label { Text = label2, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(control2);
            // Only text boxes are widened here; the combo boxes set their width of 300 in their
            // initializers and the check box sizes itself.
            if (control1 is TextBox) control1.Width = 300;
            if (control2 is TextBox) control2.Width = 300;
        }

        static void AddButton(FlowLayoutPanel panel, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => action();
            panel.Controls.Add(button);
        }

        void LoadSettings()
        {
            var settings = Program.settings;
            // Address and project live on the gateway API object rather than in settings;
            // ApplySettings writes them back there.
            tbAddress.Text = Program.gwApi.address;
            tbProject.Text = Program.gwApi.project;
            tbLogin.Text = settings.login;
            tbFssAddress.Text = settings.fssAddress;
            cbCrypto.Checked = settings.useCrypto;
            cbAutoProcess.Checked = settings.autoProcess;
            UpdateCert();
        }

        /// <summary>
        /// Rebuilds both certificate lists so their selections follow the current thumbprint and
        /// FSS certificate. It runs on load, after a save and on every certificate change.
        /// </summary>
        void UpdateCert()
        {
            lCert.Text = Program.certUpd.GetStr();
            FillCerts(cbCert, Program.certUpd.allCerts.ToArray(), c => c.Thumbprint == Program.certUpd.thumbprint, true);
            // X509Certificate2 has no == overload, so this compares references. The FSS
            // certificate is reselected only when curFssCert is the same object that
            // CryptoFSS.fssCerts holds, which is the object ApplySettings stores from the combo
            // item.
            FillCerts(cbFssCert, CryptoFSS.fssCerts.ToArray(), c => c == Program.settings.curFssCert, false);
        }

        /// <summary>
        /// If several certificates match, the last one stays selected. If none match, noCert
        /// selects the leading empty entry, and without noCert nothing is selected. Example: certs
        /// [A, B] with B matching and noCert true give items [none, A, B] and SelectedIndex 2.
        /// </summary>
        static void FillCerts(ComboBox combo, X509Certificate2[] certs, Func<X509Certificate2, bool> selected, bool noCert)
        {
            combo.Items.Clear();
            if (noCert)
                combo.Items.Add(new CBCert(null));
            foreach (var c in certs)
            {
                combo.Items.Add(new CBCert(c));
                if (selected(c))
                    combo.SelectedIndex = combo.Items.Count - 1;
            }
            if (combo.SelectedIndex < 0 && noCert)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Copies control values into the gateway API, settings and certificate updater without
        /// checking them; CheckSettings reports gaps later.
        /// </summary>
        void ApplySettings()
        {
            var settings = Program.settings;
            Program.gwApi.address = tbAddress.Text.Trim();
            Program.gwApi.project = tbProject.Text.Trim();
            settings.login = tbLogin.Text.Trim();
            settings.fssAddress = tbFssAddress.Text.Trim();
            settings.useCrypto = cbCrypto.Checked;
            settings.autoProcess = cbAutoProcess.Checked;
            // An empty string results both when nothing is selected and when the null entry is
            // chosen.
            Program.certUpd.thumbprint = (cbCert.SelectedItem as CBCert)?.cert?.Thumbprint ?? "";
            settings.curFssCert = (cbFssCert.SelectedItem as CBCert)?.cert;
        }

        /// <summary>
        /// The order matters: apply, persist, let the certificate updater pick up the new
        /// thumbprint, then refresh the lists from its state. Missing settings are only reported,
        /// because the save has already happened.
        /// </summary>
        void SaveSettings()
        {
            try
            {
                ApplySettings();
                Program.settings.Save();
                Program.certUpd.Reload();
                UpdateCert();
                var missing = Program.settings.CheckSettings();
                MessageBox.Show(missing.Count == 0 ? "Настройки сохранены" : "Настройки сохранены, но:\n" + string.Join("\n", missing), Text);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Ошибка сохранения настроек");
            }
        }

        /// <summary>
        /// An async void click handler: every exception is caught here, since none may escape it.
        /// Settings are applied first so that Auth uses the address, project and login currently
        /// shown, and they are saved only after Auth succeeds.
        /// </summary>
        async void Login()
        {
            try
            {
                ApplySettings();
                await Program.gwApi.Auth(Program.settings.login, tbPassword.Text);
                Program.settings.Save();
                lInfo.Text = "Вход выполнен";
                await CheckVersion();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Ошибка входа");
            }
        }

        /// <summary>
        /// Never throws; a failure only sets the status line, so a failed check does not turn a
        /// successful login into an error box.
        /// </summary>
        async Task CheckVersion()
        {
            try
            {
                var checker = new VersionChecker();
                await checker.Check();
                if (!string.IsNullOrEmpty(checker.updateUrl))
                {
                    lInfo.Text = "Доступна новая версия: " + checker.updateUrl;
                    MessageBox.Show("Доступна новая версия агента:\n" + checker.updateUrl, Text);
                }
            }
            catch (Exception e)
            {
                lInfo.Text = "Проверка версии: " + e.Message;
            }
        }

        /// <summary>
        /// Requests are processed one after another, each awaited before the next starts. Only
        /// requests in the ready status are sent; the others are left as they are.
        /// </summary>
        async Task ProcessReady()
        {
            foreach (var doc in docs.items.Where(d => d.status == FssDocStatus.ready))
                await doc.Process();
        }

        /// <summary>
        /// ReloadTest replaces the list, and every request is processed and written out whatever
        /// its status. An exception stops the remaining requests and is reported by Run.
        /// </summary>
        async Task TestRequests()
        {
            docs.ReloadTest();
            foreach (var doc in docs.items)
            {
                await doc.Process();
                doc.WriteTestOut();
            }
        }

        /// <summary>
        /// Runs one list operation at a time; an error is shown as a message, or in the status
        /// line when auto-processing.
        /// </summary>
        async void Run(Func<Task> work, bool quiet = false)
        {
            // A call made while busy is dropped, not queued. For example, a timer tick during a
            // manual run returns here at once, and the next tick 10 s later tries again.
            if (busy)
                return;
            busy = true;
            try
            {
                await work();
            }
            catch (Exception e)
            {
                if (quiet)
                    lInfo.Text = "Ошибка: " + e.Message;
                else
                    MessageBox.Show(e.Message, "Ошибка");
            }
            finally
            {
                // Runs after success and failure alike, so the flag always resets and the list
                // shows whatever state the requests reached.
                busy = false;
                ShowDocs();
            }
        }

        void AutoProcess()
        {
            if (Program.settings.autoProcess && Program.settings.CheckSettings().Count == 0)
                Run(async () => { await docs.Reload(); await ProcessReady(); }, true);
        }

        void ShowDocs()
        {
            // The list is rebuilt from scratch; the selection is lost, so the details pane is
            // cleared to match.
            lvDocs.Items.Clear();
            foreach (var doc in docs.items)
            {
                string name = Describe(() => doc.fssRequest.GetName(), doc.requestName);
                // The gateway's "message" field takes priority. If there is no response JSON or no
                // message, the exception text from the last failure is shown instead.
                string error = (string)doc.responseJson?["message"] ?? doc.lastExceptionMessage;
                // Tag keeps the request so ShowDetails can get it back from the selected row.
                lvDocs.Items.Add(new ListViewItem(new[] { doc.id, name, FssDoc.statusStr[doc.status], error }) { Tag = doc });
            }
            tbDetails.Text = "";
        }

        void ShowDetails()
        {
            if (lvDocs.SelectedItems.Count == 0)
                return;
            var doc = (FssDoc)lvDocs.SelectedItems[0].Tag;
            // Without a response JSON only the description is shown, followed by the blank lines.
            tbDetails.Text = Describe(() => doc.fssRequest.GetDescription(), "") + "\r\n\r\n" + doc.responseJson?.ToJsonString(jsonOptions);
        }

        /// <summary>
        /// A request that failed to load may lack the parameters its name or description reads.
        /// </summary>
        static string Describe(Func<string> text, string fallback)
        {
            try
            {
                return text();
            }
            catch (Exception)
            {
                // Any exception gives the fallback. In the list that is the stored request name;
                // in the details pane it is empty text.
                return fallback;
            }
        }
    }
}
