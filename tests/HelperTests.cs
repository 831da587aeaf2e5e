/*
 * Checks the static helpers in Global, Paths, XmlHelpers and HashCode, plus the debug text of
 * CallbackListItemsList. Most cases pin down how a helper treats edge input: null, text that won't
 * convert, duplicate or missing XML children, and paths under a plain file. The Paths tests use
 * ConfigReaderTests.TempDir, so their folders start empty.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Aldetix.CodeLibrary.Utils.Xml;
using Xunit;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class HelperTests
    {
        [Fact]
        public void EncodeXml_WrapsTextInCdata_KeepingSectionsAlreadyThere()
        {
            // Plain text is wrapped in one CDATA section.
            Assert.Equal("<![CDATA[a<b]]>", Global.EncodeXml("a<b"));
            // An existing CDATA section is kept as its own section, and the text on each side of
            // it is wrapped separately.
            Assert.Equal("<![CDATA[a]]><![CDATA[x]]><![CDATA[b]]>", Global.EncodeXml("a<![CDATA[x]]>b"));
            Assert.Equal("", Global.EncodeXml(null));
            // A CDATA start with no end throws.
            Assert.Throws<Global.EncodeXmlException>(() => Global.EncodeXml("a<![CDATA[x"));
        }

        [Fact]
        public void UriHelpers_SplitAndJoinUris()
        {
            // Scheme, host and a non-default port are kept; path and query are dropped.
            Assert.Equal("https://h:8443", Global.GetFullHost(new Uri("https://h:8443/p?q=1")));
            // Port 80 is the default for http, so it is left out.
            Assert.Equal("http://h", Global.GetFullHost(new Uri("http://h:80/p")));
            // Leading spaces are ignored.
            Assert.True(Global.IsFullUri("  https://h/"));
            Assert.False(Global.IsFullUri("/relative"));
            // A path starting with '/' is resolved against the base URI's host and port.
            Assert.Equal(new Uri("http://h:81/c"), Global.MakeFullUri(new Uri("http://h:81/a/b"), "/c"));
            // A full URI replaces the base entirely.
            Assert.Equal(new Uri("http://other/x"), Global.MakeFullUri(new Uri("http://h/a"), "http://other/x"));

            Uri folder;
            string last;
            Global.GetLastUriElement(new Uri("http://h/a/b.txt"), out folder, out last);
            Assert.Equal("b.txt", last);
            // The folder part comes back without its trailing slash.
            Assert.Equal(new Uri("http://h/a"), folder);
            Assert.Equal("b.txt", Global.GetLastUriElement(new Uri("http://h/a/b.txt")));
        }

        [Fact]
        public void TextHelpers_EncodeAndDecode()
        {
            // Space, '&' and '/' become %20, %26 and %2F, with uppercase hex.
            Assert.Equal("a%20b%26c%2F", Global.UrlEncode("a b&c/"));
            Assert.Equal("plain", Global.UrlEncode("plain"));
            // Offset 1 and length 2 pick 'hi' out of 'xhiy'.
            Assert.Equal("hi", Global.FromASCIIByteArray(Encoding.ASCII.GetBytes("xhiy"), 1, 2));
            // UTF-16 uses two bytes per character, so 4 bytes from offset 0 yield two characters
            // and leave out the '!'.
            Assert.Equal("h\u00e9", Global.FromUnicodeByteArray(Encoding.Unicode.GetBytes("h\u00e9!"), 0, 4));
            // Spaces become &nbsp; and double quotes &quot;, while the single quote stays as it
            // is.
            Assert.Equal("&lt;a&nbsp;&amp;&nbsp;&quot;b&quot;&gt;'", Global.HtmlizeString("<a & \"b\">'"));
            Assert.Equal("", Global.HtmlizeString(null));
        }

        [Fact]
        public void SafeConversions_GiveDefaultsInsteadOfThrowing()
        {
            Assert.Equal('d', Global.SafeChar(null, 'd'));
            Assert.Equal('x', Global.SafeChar('x', 'd'));
            // For an int, the first character of its text is used: 12 gives '1'.
            Assert.Equal('1', Global.SafeChar(12, 'd'));
            Assert.Equal("", Global.SafeStr(null));
            Assert.Equal(12, Global.SafeInt("12"));
            // Text that doesn't parse gives 0.
            Assert.Equal(0, Global.SafeInt("twelve"));
            Assert.Equal(5000000000L, Global.SafeLong("5000000000"));
            // An object whose text isn't a number gives 0.
            Assert.Equal(0, Global.SafeLong(new object()));
            Assert.Equal(1.5, Global.SafeDouble(1.5));
            Assert.Equal(0, Global.SafeDouble("x"));
            DateTime fallback = new DateTime(2000, 1, 1);
            // The fallback is returned when the text isn't a date.
            Assert.Equal(fallback, Global.SafeDateTime("not a date", fallback));
            Assert.Equal(new DateTime(2024, 1, 2), Global.SafeDateTime("2024-01-02", fallback));
            Assert.True(Global.SafeBool("Yes"));
            // A non-zero number reads as true, while 'no' and null read as false.
            Assert.True(Global.SafeBool("5"));
            Assert.False(Global.SafeBool("no"));
            Assert.False(Global.SafeBool(null));
        }

        [Fact]
        public void UserContext_NamesTheUserAndTheCaller()
        {
            // GetUserOsName(null, true) is expected to give the current environment's user name.
            Assert.Equal(Environment.UserName, Global.GetUserOsName(null, true));
            // GetCallingStackFrame yields the frame of the method that called it, which is this
            // test.
            Assert.Equal("UserContext_NamesTheUserAndTheCaller", Global.GetCallingStackFrame().GetMethod().Name);
        }

        [Fact]
        public void SafeCode_HandsTheLastFlagAndErrorToTheHandler()
        {
            string seenFlag = null;
            Exception seenError = null;
            InvalidOperationException error = new InvalidOperationException();

            // The work delegate sets its flag before throwing; the handler receives that last flag
            // and the very same exception object.
            Global.SafeCode((ref string flag) => { flag = "step 2"; throw error; }, (flag, ex) => { seenFlag = flag; seenError = ex; });
            Assert.Equal("step 2", seenFlag);
            Assert.Same(error, seenError);

            seenFlag = null;
            // When the work completes, the handler isn't called, so seenFlag stays null.
            Global.SafeCode((ref string flag) => { flag = "done"; }, (flag, ex) => { seenFlag = flag; });
            Assert.Null(seenFlag);
        }

        [Fact]
        public void Paths_MakeFoldersAndPaths()
        {
            string root = ConfigReaderTests.TempDir();
            // A name is the prefix plus an eight-digit counter, and the first free number is used.
            DirectoryInfo first = Paths.CreateTempDir(root, "run");
            DirectoryInfo second = Paths.CreateTempDir(root, "run");
            Assert.Equal(Path.Combine(root, "run00000000"), first.FullName);
            Assert.Equal(Path.Combine(root, "run00000001"), second.FullName);
            Assert.True(second.Exists);
            string file = Path.Combine(root, "a-file");
            File.WriteAllText(file, "");
            // Runs on a task with a timeout so that endless retrying fails the test instead of
            // hanging it; under a file the call must end in an IOException, which Wait wraps in an
            // AggregateException.
            Task<DirectoryInfo> underAFile = Task.Run(() => Paths.CreateTempDir(file, "run"));
            Assert.IsAssignableFrom<IOException>(Assert.Throws<AggregateException>(() => underAFile.Wait(5000)).InnerException);

            // Parts are joined with '/': the number becomes text and the null part is skipped.
            Assert.Equal("/a/1/x", Paths.AppendPaths("/a", 1, null, "x"));
            // The first parameter starts with '?' and later ones with '&'.
            Assert.Equal("http://h/p?k=v", Paths.AppendQueryParm("http://h/p", "k", "v"));
            // A null value leaves nothing after the '='.
            Assert.Equal("http://h/p?a=1&k=", Paths.AppendQueryParm("http://h/p?a=1", "k", null));
            // An empty key leaves the URL unchanged.
            Assert.Equal("http://h/p", Paths.AppendQueryParm("http://h/p", "", "v"));
        }

        /// <summary>A caller's decoder that knows $home.</summary>
        private class HomeDecoder : XmlValueDecoder
        {
            /// <summary>
            /// Handles only the token 'home' and passes every other token on to the base decoder.
            /// </summary>
            protected override string replacementValue(string value, string token, Match match, string defaultValue)
            {
                return token == "home" ? "/home/me" : base.replacementValue(value, token, match, defaultValue);
            }
        }

        private static XmlDocument Doc(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void ExtractTagString_ReadsOneChildTag_OrDecodesTheDefault()
        {
            XmlElement root = Doc("<r><a>1</a><b>x</b><b>y</b><c><d>deep</d></c></r>").DocumentElement;

            // Tag names match without regard to case.
            Assert.Equal("1", XmlHelpers.ExtractTagString(root, "A"));
            // 'd' exists only one level down; only direct children count, so the default 'none' is
            // returned.
            Assert.Equal("none", XmlHelpers.ExtractTagString(root, "d", "dup", "none"));
            // With two matching children, the duplicate text 'dup' is returned.
            Assert.Equal("dup", XmlHelpers.ExtractTagString(root, "b", "dup", "none"));
            // A missing tag with no default gives an empty string.
            Assert.Equal("", XmlHelpers.ExtractTagString(root, "missing"));
            // The default text is decoded: HomeDecoder turns ${home} into /home/me, and the
            // expected result has no trace of $null.
            Assert.Equal("/home/me/logs", XmlHelpers.ExtractTagString(root, "missing", "${home}/logs$null", new HomeDecoder()));
        }

        [Fact]
        public void XmlHelpers_ConvertAndSafeReadsNeverThrow()
        {
            Assert.True(XmlHelpers.ConvertBool("TRUE"));
            // A non-zero number reads as true, and 'maybe' reads as false rather than throwing.
            Assert.True(XmlHelpers.ConvertBool("3"));
            Assert.False(XmlHelpers.ConvertBool("maybe"));
            Assert.Equal(0, XmlHelpers.ConvertInt32("x"));
            Assert.Equal(2.0, XmlHelpers.ConvertDouble("2"));
            Assert.Equal(0.0, XmlHelpers.ConvertDouble("x"));
            Assert.Equal(new DateTime(2024, 1, 2), XmlHelpers.ConvertDateTime("2024-01-02"));
            // A failed date conversion gives DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, XmlHelpers.ConvertDateTime("x"));

            XmlDocument doc = Doc("<r><n>12</n><n>x</n><n></n><c><n>3</n></c></r>");
            // Only direct children count: three n elements under r, not the one inside c; unlike
            // ExtractTagString, the match is case-sensitive.
            Assert.Equal(3, XmlHelpers.GetElementsByTagNameNonRecursive(doc.DocumentElement, "n").Count);
            Assert.Empty(XmlHelpers.GetElementsByTagNameNonRecursive(doc.DocumentElement, "N"));
            Assert.Equal(12, XmlHelpers.SafeInt(XmlHelpers.SafeNode(doc, "/r/n")));
            // Index 1 is the node 'x', which doesn't convert, so the default 7 is returned; index
            // 2 is empty and also gives 7.
            Assert.Equal(7, XmlHelpers.SafeInt(XmlHelpers.SafeNode(doc, "/r/n", 1), 7));
            Assert.Equal(7, XmlHelpers.SafeInt(XmlHelpers.SafeNode(doc, "/r/n", 2), 7));
            // An index past the last match, or a malformed XPath, gives null instead of throwing.
            Assert.Null(XmlHelpers.SafeNode(doc, "/r/n", 3));
            Assert.Null(XmlHelpers.SafeNode(doc, "///"));
            Assert.Equal("3", XmlHelpers.SafeString(XmlHelpers.SafeNode(doc, "/r/c/n")));
            Assert.Equal("d", XmlHelpers.SafeString(null, "d"));

            XmlDocument ns = Doc("<r xmlns='urn:t'><a>1</a></r>");
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(ns.NameTable);
            nsmgr.AddNamespace("t", "urn:t");
            // With a default namespace, the XPath needs a prefix bound through the manager.
            Assert.Equal("1", XmlHelpers.SafeString(XmlHelpers.SafeNode(ns, nsmgr, "/t:r/t:a")));
        }

        [Fact]
        public void HashCode_CombinesItemsInOrder_SkippingNulls()
        {
            Assert.Equal(HashCode.GetHashCode("a", 1), HashCode.GetHashCode("a", 1));
            // The order of the items changes the result.
            Assert.NotEqual(HashCode.GetHashCode("a", "b"), HashCode.GetHashCode("b", "a"));
            // A null item is skipped, so it changes nothing.
            Assert.Equal(HashCode.GetHashCode("a"), HashCode.GetHashCode("a", null));
            // With no items the result is the seed, 17.
            Assert.Equal(17, HashCode.GetHashCode());
        }

        [Fact]
        public void CallbackListItemsList_DebugTextListsItems()
        {
            CallbackListItemsList list = new CallbackListItemsList();
            Assert.Equal("COUNT=0;", list.ToString());

            CallbackListItems items = new CallbackListItems { ClientID = "c1" };
            items.Items.Add(new CallbackListItems.NameDescription { Name = "n1", Description = "not shown" });
            list.Add(items);

            // Each level writes COUNT and ITEMS; an item's description isn't part of the text.
            Assert.Equal("COUNT=1;ITEMS=ID=c1;ITEMS=COUNT=1;ITEMS=NAME=n1;;;", list.ToString());
        }
    }
}
