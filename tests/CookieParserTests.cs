/*
 * Feeds Set-Cookie header text to CookieParser.SetCookies and checks what lands in a
 * CookieContainer and in the optional collection of expired cookies. Parse is the common path for
 * single-cookie headers: it parses into a fresh jar for a fixed site and returns the one cookie
 * stored. The tests cover several cookies in one header, both expiry date forms, max-age, quoted
 * ports, keeping or replacing a stored cookie, and parse errors. They also cover headers read from
 * a live WebResponse served by a local HttpListener.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class CookieParserTests
    {
        private static readonly Uri Site = new Uri("http://shop.example.test/");

        /// <summary>
        /// Single() fails if the header stored no cookie or more than one; the true argument allows
        /// replacing a stored cookie.
        /// </summary>
        private static Cookie Parse(string header, CookieCollection expired = null)
        {
            CookieContainer jar = new CookieContainer();
            CookieParser.SetCookies(jar, Site, header, true, expired, null);
            return jar.GetCookies(Site).Cast<Cookie>().Single();
        }

        [Fact]
        public void SetCookies_HeaderWithSeveralCookies_FillsTheJar()
        {
            CookieContainer jar = new CookieContainer();
            CookieCollection expired = new CookieCollection();

            // A comma between attributes starts a new cookie; a quoted value may hold a space, and
            // comment, secure and version belong to theme alone.
            CookieParser.SetCookies(jar, Site,
                "session=abc123; path=/; httponly, theme=\"dark blue\"; comment=colours; secure; version=1",
                true, expired, null);

            // Read over https because theme is secure and would not come back for the plain http
            // site.
            CookieCollection cookies = jar.GetCookies(new Uri("https://shop.example.test/"));
            Assert.Equal("abc123", cookies["session"].Value);
            Assert.True(cookies["session"].HttpOnly);
            Assert.Equal("dark blue", cookies["theme"].Value);
            Assert.Equal("colours", cookies["theme"].Comment);
            Assert.True(cookies["theme"].Secure);
            Assert.Equal(1, cookies["theme"].Version);
            // No cookie here carries a past expiry, so the expired collection stays empty.
            Assert.Empty(expired);
        }

        [Fact]
        public void SetCookies_ReadsBothDateForms()
        {
            // Both date forms must yield the same moment.
            Assert.Equal(new DateTime(2031, 6, 9, 10, 18, 14), Parse("a=1; expires=Mon, 09-Jun-2031 10:18:14 GMT").Expires);
            Assert.Equal(new DateTime(2031, 6, 9, 10, 18, 14), Parse("a=1; expires=Mon Jun 09 10:18:14 2031 GMT").Expires);
        }

        [Fact]
        public void SetCookies_MaxAge_SetsExpiryOrExpiresAtOnce()
        {
            DateTime before = DateTime.Now;
            Cookie cookie = Parse("a=1; max-age=3600");
            // max-age counts seconds from parsing: 3600 gives an expiry one hour after 'before',
            // with a second of slack on either side.
            Assert.InRange(cookie.Expires, before.AddSeconds(3599), DateTime.Now.AddSeconds(3601));

            CookieCollection expired = new CookieCollection();
            // A max-age of 0 expires the cookie at once, so it goes to the expired collection.
            CookieParser.SetCookies(new CookieContainer(), Site, "a=1; max-age=0", true, expired, null);
            Assert.Equal("a", expired.Cast<Cookie>().Single().Name);
        }

        [Fact]
        public void SetCookies_Port_MustBeQuoted()
        {
            // The port value keeps its quotes.
            Assert.Equal("\"80\"", Parse("a=1; port=\"80\"").Port);
            Assert.Throws<CookieParser.AttributeParseException>(() => Parse("a=1; port=80"));
        }

        [Fact]
        public void SetCookies_ReportsExpiredCookie_AloneAndBesideOthers()
        {
            CookieCollection alone = new CookieCollection();
            // A past expires date reports the cookie as expired.
            CookieParser.SetCookies(new CookieContainer(), Site, "b=2; expires=Wed, 09-Jun-2021 10:18:14 GMT", true, alone, null);
            Assert.Equal("b", alone.Cast<Cookie>().Single().Name);

            CookieCollection beside = new CookieCollection();
            // With two cookies in one header, only the expired one is reported.
            CookieParser.SetCookies(new CookieContainer(), Site, "a=1; path=/, b=2; expires=Wed, 09-Jun-2021 10:18:14 GMT", true, beside, null);
            Assert.Equal("b", beside.Cast<Cookie>().Single().Name);
        }

        [Fact]
        public void SetCookies_CookieAlreadyKept_ReplacedOnlyWhenAsked()
        {
            CookieContainer jar = new CookieContainer();
            CookieParser.SetCookies(jar, Site, "a=old", true, null, null);

            // With false, the stored value is kept.
            CookieParser.SetCookies(jar, Site, "a=new", false, null, null);
            Assert.Equal("old", jar.GetCookies(Site)["a"].Value);

            CookieParser.SetCookies(jar, Site, "a=new", true, null, null);
            Assert.Equal("new", jar.GetCookies(Site)["a"].Value);
        }

        [Fact]
        public void SetCookies_BadInput_Throws()
        {
            // A cookie with no name and an attribute the parser doesn't know raise different
            // exception types.
            Assert.Throws<CookieParser.CookieParseException>(() => Parse("=novalue"));
            Assert.Throws<CookieParser.UnsupportedExtensionException>(() => Parse("a=1; flavour=mint"));
        }

        [Fact]
        public void SetCookies_FromWebResponse_StoresCookiesUnderTheSite()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so that
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string root = "http://127.0.0.1:" + port + "/";

            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(root);
                server.Start();
                // Serves exactly one request: two Set-Cookie headers and an empty body.
                server.BeginGetContext(ar =>
                {
                    HttpListenerContext context = server.EndGetContext(ar);
                    context.Response.Headers.Add("Set-Cookie", "id=42; path=/");
                    context.Response.Headers.Add("Set-Cookie", "lang=en");
                    context.Response.Close();
                }, null);

                Uri page = new Uri(root + "shop/cart");
                CookieContainer jar = new CookieContainer();
                using (WebResponse response = WebRequest.Create(page).GetResponse())
                {
                    // This overload reads the Set-Cookie headers from the response itself.
                    CookieParser.SetCookies(jar, page, response, true, null, null);
                }

                // Queried at the site root, not at the cart page the request went to.
                CookieCollection cookies = jar.GetCookies(new Uri(root));
                Assert.Equal("42", cookies["id"].Value);
                Assert.Equal("en", cookies["lang"].Value);
            }
        }
    }
}
