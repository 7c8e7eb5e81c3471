using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GqOcrPack.Tests
{
    public class WindowTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "gq-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// root is only created by Folder, so Delete may find nothing, which the catch absorbs.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        /// <summary>
        /// Files are empty because the status depends only on whether the exe, the DLL and the
        /// inference folder exist.
        /// </summary>
        private string Folder(string name, bool exe, bool engine)
        {
            string d = Path.Combine(root, name);
            Directory.CreateDirectory(d);
            if (exe) File.WriteAllText(Path.Combine(d, "高企工作台.exe"), "");
            if (engine)
            {
                Directory.CreateDirectory(Path.Combine(d, "ocr", "inference"));
                File.WriteAllText(Path.Combine(d, "ocr", "PaddleOCRSharp.dll"), "");
            }
            return d;
        }

        private static Form NewForm(string dir)
        {
            Type t = typeof(Program).GetNestedType("PackForm", BindingFlags.NonPublic);
            // PackForm is non-public and is built with the folder and false as its two arguments.
            return (Form)Activator.CreateInstance(t, dir, false);
        }

        private static T Field<T>(Form f, string name)
        {
            return (T)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        private static string Status(string dir)
        {
            using (Form f = NewForm(dir)) { return Field<Label>(f, "lb").Text; }
        }

        [Fact]
        public void StatusLineDescribesFolderAndFollowsTheField()
        {
            string none = Folder("none", false, false), exe = Folder("exe", true, false), both = Folder("both", true, true);
            // Texts come from forms opened on each folder, so the checks below show that typing a
            // path gives the same status.
            string noneText = Status(none), exeText = Status(exe), bothText = Status(both);
            Assert.Contains("没找到 高企工作台.exe", noneText);
            Assert.Contains("可以开始", exeText);
            Assert.Contains("已经有识别引擎", bothText);

            using (Form f = NewForm(none))
            {
                Field<TextBox>(f, "txt").Text = both;
                Assert.Equal(bothText, Field<Label>(f, "lb").Text);
                Field<TextBox>(f, "txt").Text = exe;
                Assert.Equal(exeText, Field<Label>(f, "lb").Text);
            }
        }
    }
}
