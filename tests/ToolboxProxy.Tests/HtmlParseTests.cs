/*
 * Tests HtmlParse, which splits the addresses named in a local page file into Links and
 * References, and CssParse, which lists the url() images of a stylesheet.
 */
using System.IO;
using Com.HP.EVRARIA.ToolboxProxy;
using Xunit;

namespace ToolboxProxy.Tests
{
    public class HtmlParseTests
    {
        private static string WriteFile(string extension, string text)
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void LinksAndReferencesAreFoundInTagsOnclickAndScript()
        {
            string file = WriteFile(".html",
                "<html><head><link rel=\"stylesheet\" href=\"/hp/device/style.css\"></head>\n" +
                "<body background=\"back.gif\"><img src=\"logo.gif\" lowsrc=\"logo_low.gif\">\n" +
                "<a href=\"page.html\">page</a> <a href=\"javascript:go('help.html')\">help</a>\n" +
                "<a href=\"http://example.com/x.html\">out</a>\n" +
                "<form><input type=\"button\" onclick=\"window.open('popup.html')\"></form>\n" +
                "<script>document.write('<img src=\"tab.gif\" >'); document.write(\"<a href=\\\"built.html\\\">\");</script>\n" +
                "</body></html>");

            HtmlParse parse = new HtmlParse(file);

            // Links keep document order: the link href, the body background, the img src and
            // lowsrc, the window.open argument of onclick, and an img inside a document.write
            // string. References take a href values, the argument of a javascript: call and an a
            // href built in script. The absolute http address is in neither list.
            Assert.Equal(new object[] { "/hp/device/style.css", "back.gif", "logo.gif", "logo_low.gif", "popup.html", "tab.gif" },
                parse.Links.ToArray());
            Assert.Equal(new object[] { "page.html", "help.html", "built.html" }, parse.References.ToArray());
        }

        [Fact]
        public void AMissingFileGivesNoLinks()
        {
            // A missing file gives empty lists rather than an exception.
            HtmlParse parse = new HtmlParse(Path.Combine(Path.GetTempPath(), "no-such-page.html"));
            Assert.Empty(parse.Links);
            Assert.Empty(parse.References);
        }

        [Fact]
        public void CssParseFindsTheImagesOfAStylesheetOnce()
        {
            string file = WriteFile(".css",
                "h1 { background: url(/hp/device/images/logo.gif); }\n" +
                "p { background-image: url('dot.PNG'); } td { background: url(/hp/device/images/logo.gif); }\n");

            // Both quoted and unquoted url() forms are read, a repeated image is listed once, and
            // the case of the extension is kept.
            Assert.Equal(new object[] { "/hp/device/images/logo.gif", "dot.PNG" }, new CssParse(file).Images.ToArray());
        }
    }
}
