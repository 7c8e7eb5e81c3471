/*
 * Installs an embedded zip archive into an "ocr" subfolder of a program directory, either silently
 * from the command line or through a small dialog. Main parses switches, then either runs the
 * dialog or resolves the folder itself, calls ExtractTo, logs the outcome and exits with 0 or 1.
 * The dialog's install button runs the same ExtractTo on a thread-pool thread and posts the result
 * back to the form with BeginInvoke. ExtractTo skips the work when the engine files exist and the
 * mark file already starts with the current Version, unless forced. Both paths append one result
 * line to a log file in the temp folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace GqOcrPack
{
    /// <summary>
    /// 高企工作台 · OCR 扩展包安装器（WinForms，单文件 exe）
    ///
    /// 把内嵌的 ocr.zip 释放到工作台程序目录下的 ocr\，并写入 .gqpack 标记记录版本号。
    /// </summary>
    internal static class Program
    {
        public const string AppName = "高企工作台 · OCR 扩展包";
        /// <summary>
        /// Written into the mark file and compared against it, so changing this value makes
        /// existing installs extract again on the next run.
        /// </summary>
        public const string Version = "0.6.0";
        /// <summary>
        /// Per-user uninstall key under HKCU; InstalledDir reads its InstallLocation value.
        /// </summary>
        private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GaoQiDesk";
        /// <summary>
        /// Mark file kept inside ocr\, holding the version followed by a timestamp.
        /// </summary>
        private const string Mark = ".gqpack";

        /// <summary>
        /// Fallback when the registry gives no usable folder: %LOCALAPPDATA%\Programs plus the
        /// program folder name, rebuilt on every access.
        /// </summary>
        private static string DefaultWorkDir { get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), "高企工作台"); } }

        /// <summary>工作台装在哪：HKCU 卸载项的 InstallLocation，没有就用默认目录</summary>
        public static string InstalledDir()
        {
            // Any registry failure falls through to the default; a registry value is used only if
            // that folder exists, while the default is returned without any existence check.
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("InstallLocation");
                        if (v != null && Directory.Exists(v.ToString())) return v.ToString();
                    }
                }
            }
            catch { }
            return DefaultWorkDir;
        }

        /// <summary>
        /// True only when both the engine DLL and the inference folder are present under ocr\;
        /// versions are checked separately through the mark file.
        /// </summary>
        private static bool HasEngine(string dir)
        {
            string o = Path.Combine(dir, "ocr");
            return File.Exists(Path.Combine(o, "PaddleOCRSharp.dll")) && Directory.Exists(Path.Combine(o, "inference"));
        }

        private static void Log(string s)
        {
            // Appends one timestamped UTF-8 line; every failure is ignored so logging can never
            // break an install.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "gq-ocrpack.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Switches match case-insensitively after trimming and unknown ones are ignored; a
            // repeated /dir= keeps the last value, e.g. /dir="D:\App" becomes D:\App after
            // Substring(5) and the quote trim.
            bool silent = false; bool force = false; string dir = "";
            foreach (string arg in args)
            {
                string a = arg.Trim();
                if (a.Equals("/S", StringComparison.OrdinalIgnoreCase) || a.Equals("/silent", StringComparison.OrdinalIgnoreCase)) silent = true;
                if (a.Equals("/force", StringComparison.OrdinalIgnoreCase)) force = true;
                if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)) dir = a.Substring(5).Trim('"');
            }
            // Without /S or /silent the window is shown. The folder can then still be changed
            // there.
            if (!silent)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The folder is only the text box's starting value; Run reads whatever the box
                // holds when the button is clicked.
                Application.Run(new PackForm(dir.Length > 0 ? dir : InstalledDir(), force));
                return;
            }
            if (dir.Length == 0) dir = InstalledDir();
            string err; bool ok = ExtractTo(dir, force, out err);
            Log((ok ? "OK " : "FAIL ") + dir + " " + err);
            // Callers of the silent mode see success or failure only through this exit code and
            // the log line.
            Environment.Exit(ok ? 0 : 1);
        }

        /// <summary>
        /// Returns true on success or when the install is already current; otherwise returns false
        /// with err set, and any exception is turned into its message.
        /// </summary>
        public static bool ExtractTo(string dir, bool force, out string err)
        {
            err = "";
            try
            {
                string o = Path.Combine(dir, "ocr");
                string mark = Path.Combine(o, Mark);
                if (!force && HasEngine(dir) && File.Exists(mark))
                {
                    string v = ""; try { v = File.ReadAllText(mark).Trim(); } catch { }
                    // For a mark reading "0.6.0 " plus a time, the first 5 characters equal
                    // Version, so the install is treated as current.
                    if (v.Length >= Version.Length && v.Substring(0, Version.Length) == Version) return true;   // 已经是这版，跳过
                }
                Directory.CreateDirectory(o);
                // A GUID in the name keeps parallel runs from sharing one temp file; the finally
                // below deletes it on success, failure or early return.
                string tmp = Path.Combine(Path.GetTempPath(), "gq-ocrpack-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("ocr.zip"))
                    {
                        // The finally still runs here, so the delete attempt on the never-created
                        // temp file is simply ignored.
                        if (rs == null) { err = "安装器里没有扩展包数据，文件可能没下全"; return false; }
                        using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                        {
                            // Copies the embedded archive to disk in 80 KB chunks so ZipFile can
                            // open it by path.
                            byte[] buf = new byte[81920]; int n;
                            while ((n = rs.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                        }
                    }
                    // With force the old ocr folder is wiped only after the archive has been
                    // copied out, so a missing resource leaves the existing install untouched; a
                    // failed delete is ignored.
                    if (force && Directory.Exists(o)) { try { Directory.Delete(o, true); } catch { } Directory.CreateDirectory(o); }
                    using (ZipArchive za = ZipFile.OpenRead(tmp))
                    {
                        foreach (ZipArchiveEntry e in za.Entries)
                        {
                            // Zip entry names use '/', which is converted to '\' before joining
                            // under ocr\.
                            string p = Path.Combine(o, e.FullName.Replace('/', '\\'));
                            // Names ending in '/' are directory entries and carry no data to
                            // extract.
                            if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(p); continue; }
                            string pd = Path.GetDirectoryName(p); if (!string.IsNullOrEmpty(pd)) Directory.CreateDirectory(pd);
                            // Overwriting lets a non-forced reinstall replace files left by an
                            // older version.
                            e.ExtractToFile(p, true);
                        }
                    }
                    // Written only after every entry is extracted, so a run that throws earlier
                    // never records the new version.
                    File.WriteAllText(mark, Version + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), System.Text.Encoding.UTF8);
                    return true;
                }
                finally { try { File.Delete(tmp); } catch { } }
            }
            catch (Exception x) { err = x.Message; return false; }
        }

        /// <summary>
        /// Dialog that lets the user confirm or change the target folder before extraction; it
        /// keeps the force flag from the command line.
        /// </summary>
        private class PackForm : Form
        {
            private TextBox txt; private ProgressBar bar; private Label lb; private Button go;
            private string dir; private bool force;

            public PackForm(string d, bool f)
            {
                dir = d; force = f;
                Text = AppName + " v" + Version;
                ClientSize = new System.Drawing.Size(620, 300);
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                BackColor = System.Drawing.Color.White;
                Font = new System.Drawing.Font("Microsoft YaHei", 9f);

                Label title = new Label(); title.Text = "给「高企工作台」装上本地识别引擎";
                title.Font = new System.Drawing.Font("Microsoft YaHei", 15f, System.Drawing.FontStyle.Bold);
                title.ForeColor = System.Drawing.Color.FromArgb(27, 39, 51);
                title.SetBounds(24, 20, 560, 32); Controls.Add(title);

                Label intro = new Label();
                intro.Text = "装完之后，材料清单里的「扫描件识别…」就能离线读图片和扫描件（营业执照、审计报告、专利证书等）。\r\n约 342MB，解压到工作台程序目录下的 ocr\\；不需要管理员权限，断网也能用。";
                intro.ForeColor = System.Drawing.Color.FromArgb(92, 107, 122);
                intro.SetBounds(26, 58, 566, 44); Controls.Add(intro);

                Label lt = new Label(); lt.Text = "工作台程序目录"; lt.SetBounds(26, 116, 100, 20); Controls.Add(lt);
                txt = new TextBox(); txt.Text = dir; txt.SetBounds(126, 113, 380, 24); Controls.Add(txt);
                Button br = new Button(); br.Text = "浏览…"; br.SetBounds(512, 112, 78, 26);
                br.Click += delegate
                {
                    using (FolderBrowserDialog fd = new FolderBrowserDialog())
                    {
                        fd.Description = "选工作台的程序目录（里面有 高企工作台.exe）";
                        if (Directory.Exists(txt.Text)) fd.SelectedPath = txt.Text;
                        if (fd.ShowDialog(this) == DialogResult.OK) txt.Text = fd.SelectedPath;
                    }
                };
                Controls.Add(br);

                bar = new ProgressBar(); bar.SetBounds(26, 158, 564, 16);
                // A marquee with speed 0 stays still; Run sets a speed to animate it during
                // extraction.
                bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 0;
                Controls.Add(bar);
                // Filled from dir at this point and then refreshed on every text change.
                lb = new Label(); lb.Text = StatusText(); lb.ForeColor = System.Drawing.Color.FromArgb(92, 107, 122);
                lb.SetBounds(26, 182, 564, 40); Controls.Add(lb);
                // The status line follows the folder field, whether typed or picked.
                txt.TextChanged += delegate { lb.Text = StatusText(); };

                go = new Button(); go.Text = "开始安装"; go.SetBounds(410, 240, 180, 36);
                go.BackColor = System.Drawing.Color.FromArgb(37, 99, 235); go.ForeColor = System.Drawing.Color.White;
                go.FlatStyle = FlatStyle.Flat; go.FlatAppearance.BorderSize = 0;
                go.Click += delegate { Run(); };
                Controls.Add(go);
                Button cancel = new Button(); cancel.Text = "关闭"; cancel.SetBounds(318, 240, 84, 36);
                cancel.Click += delegate { Close(); }; Controls.Add(cancel);
            }

            private string StatusText()
            {
                // Falls back to the dir field whenever the text box has not been created yet.
                string d = txt == null ? dir : txt.Text;
                // Checks run in order: a folder without the main exe is rejected before the engine
                // check is made.
                if (!File.Exists(Path.Combine(d, "高企工作台.exe"))) return "这个目录里没找到 高企工作台.exe —— 先装工作台主程序，再回来装扩展包。";
                if (HasEngine(d)) return "这个目录里已经有识别引擎了；再点一次「开始安装」会覆盖重装。";
                return "可以开始。装完约 342MB，建议留出 400MB 以上空间。";
            }

            private void Run()
            {
                // The trimmed text is used; the dir field keeps its initial value.
                string d = txt.Text.Trim();
                if (!File.Exists(Path.Combine(d, "高企工作台.exe")))
                {
                    MessageBox.Show(this, "这个目录里没有 高企工作台.exe。\n请先安装工作台主程序，或把上面的路径改成程序所在目录。", "路径不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Inputs stay disabled until the callback below re-enables them, preventing a
                // second concurrent extraction.
                go.Enabled = false; txt.Enabled = false;
                bar.MarqueeAnimationSpeed = 30; lb.Text = "正在释放引擎与模型（约 342MB）…";
                // Lets the disabled controls and new status text repaint before the work is
                // queued.
                Application.DoEvents();
                // 释放在后台做，免得界面卡死
                bool ok = false; string err = "";
                // ok and err are set on the pool thread and only read inside the callback that
                // follows ExtractTo.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    ok = ExtractTo(d, force, out err);
                    Log((ok ? "OK " : "FAIL ") + d + " " + err);
                    // BeginInvoke runs the updates on the form's thread; an exception, such as
                    // when the form's handle no longer exists, is swallowed.
                    try { BeginInvoke(new Action(delegate
                    {
                        bar.MarqueeAnimationSpeed = 0; go.Enabled = true; txt.Enabled = true;
                        if (ok)
                        {
                            lb.ForeColor = System.Drawing.Color.FromArgb(21, 128, 61); lb.Text = "装好了。回到工作台，在「材料清单」里点「扫描件识别…」就能用。";
                            MessageBox.Show(this, "识别引擎已装到：\n" + Path.Combine(d, "ocr") + "\n\n回工作台点「扫描件识别…」即可，不用重启程序。", "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            lb.ForeColor = System.Drawing.Color.FromArgb(179, 38, 30); lb.Text = "没装成：" + err;
                            // Points the user to the same temp log file that Log writes.
                            MessageBox.Show(this, "没装成：" + err + "\n\n可换个目录重试，或把日志 %TEMP%\\gq-ocrpack.log 发出来。", "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    })); } catch { }
                });
            }
        }
    }
}
