/*
 * Exercises the library's directory helpers, the Editor web control and the image-extension check
 * directly, without a running site. DirectoryActionTests builds every file tree under a fresh
 * GUID-named folder in the system temp path and removes that folder afterwards. The directory
 * checks expect the helpers to report failure through a false return instead of throwing.
 * EditorTests drive the control the way the page framework does: posted form data goes in through
 * IPostBackDataHandler, and rendered markup is compared as one exact string.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

namespace Drasanix.Editor.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder and
    /// Dispose runs once per test.
    /// </summary>
    public class DirectoryActionTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// Builds source/a.txt holding "a" and source/sub/b.txt holding "b"; AssertTree checks
        /// exactly this layout, which lets a test tell whether the nested level survived.
        /// </summary>
        string Tree()
        {
            string source = Path.Combine(temp, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            return source;
        }

        void AssertTree(string path)
        {
            Assert.Equal("a", File.ReadAllText(Path.Combine(path, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(path, "sub", "b.txt")));
        }

        /// <summary>
        /// Deletes recursively and only if the folder exists, because some tests move or delete
        /// everything they created.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }

        [Fact]
        public void CreateIsFalseForAnExistingFolder()
        {
            string path = Path.Combine(temp, "new");
            Assert.True(DirectoryAction.CreateDirectory(path));
            Assert.True(Directory.Exists(path));
            // A second call on a folder that now exists must return false rather than throw.
            Assert.False(DirectoryAction.CreateDirectory(path));
        }

        [Fact]
        public void CopyTakesTheNestedTree()
        {
            Assert.True(DirectoryAction.CopyDirectory(Tree(), Path.Combine(temp, "copy")));
            AssertTree(Path.Combine(temp, "copy"));
            AssertTree(Path.Combine(temp, "source"));
            // The blocked folder holds a file named sub where the copy needs a sub folder, so the
            // copy must return false.
            Directory.CreateDirectory(Path.Combine(temp, "blocked"));
            File.WriteAllText(Path.Combine(temp, "blocked", "sub"), "");
            Assert.False(DirectoryAction.CopyDirectory(Path.Combine(temp, "source"), Path.Combine(temp, "blocked")));
        }

        [Fact]
        public void DeleteRemovesTheNestedTree()
        {
            string source = Tree();
            Assert.True(DirectoryAction.DeleteDirectory(source));
            Assert.False(Directory.Exists(source));
        }

        [Fact]
        public void MoveLeavesOnlyTheTarget()
        {
            string source = Tree(), target = Path.Combine(temp, "moved");
            Assert.True(DirectoryAction.MoveDirectory(source, target));
            Assert.False(Directory.Exists(source));
            AssertTree(target);
            // After the first move the source no longer exists, so moving it again must fail.
            Assert.False(DirectoryAction.MoveDirectory(source, Path.Combine(temp, "other")));
            source = Tree();
            // Here blocked is a plain file, so the target path is taken; the move must fail and
            // leave the source tree untouched.
            File.WriteAllText(Path.Combine(temp, "blocked"), "");
            Assert.False(DirectoryAction.MoveDirectory(source, Path.Combine(temp, "blocked")));
            AssertTree(source);
        }
    }

    public class EditorTests
    {
        [Fact]
        public void PostDataChangesTextAndRaisesValueChangedOnlyWhenItDiffers()
        {
            var editor = new Editor { ID = "ed", Text = "<b>a</b>" };
            int raised = 0;
            editor.ValueChanged += (sender, e) => raised++;
            // The post-back methods are called through the interface, as the page framework calls
            // them.
            IPostBackDataHandler handler = editor;
            // Posting the same markup as the current Text returns false; different markup returns
            // true and replaces Text.
            Assert.False(handler.LoadPostData("ed", new NameValueCollection { { "ed", "<b>a</b>" } }));
            Assert.True(handler.LoadPostData("ed", new NameValueCollection { { "ed", "<i>b</i>" } }));
            Assert.Equal("<i>b</i>", editor.Text);
            handler.RaisePostDataChangedEvent();
            Assert.Equal(1, raised);
        }

        [Fact]
        public void RenderDrawsHiddenFieldAndFrame()
        {
            // A zero height is used on purpose: the expected output keeps 0px in the iframe query
            // string but renders the frame style with height 120px.
            var editor = new Editor { ID = "ed", BasePath = "/e/", Width = Unit.Pixel(300), Height = Unit.Pixel(0), ReadOnly = true, Text = "<p>&nbsp;</p>" };
            var writer = new StringWriter();
            editor.RenderControl(new HtmlTextWriter(writer));
            // The expected value shows the paragraph gaining a font-size style before the whole
            // value is HTML-encoded into the hidden field.
            Assert.Equal("<input type=\"hidden\" id=\"ed\" name=\"ed\" value=\"&lt;p style=&quot;font-size:13px&quot;&gt;&amp;nbsp;&lt;/p&gt;\" />"
                + "<iframe id=\"iframeed\" src=\"/e/editor.html?id=ed&width=300px&height=0px&ro=1\" frameborder=\"0\" style=\"width:300px;height:120px;overflow:hidden;\"></iframe>", writer.ToString());
        }
    }

    public class UploadFileTests
    {
        [Fact]
        public void IsImageTakesOnlyTheDefaultExtensions()
        {
            Assert.True(UploadFile.IsImage("photo.gif"));
            Assert.True(UploadFile.IsImage("photo.jpeg"));
            Assert.False(UploadFile.IsImage("photo.txt"));
            // A bare "gif" with no dot is rejected, so the check needs a real extension, not just
            // a matching ending.
            Assert.False(UploadFile.IsImage("gif"));
        }
    }
}
