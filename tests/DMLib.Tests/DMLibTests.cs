/*
 * Runs DMLib's calls against a local HTTP proxy that answers as the avatar site, shared by all
 * tests through one xUnit class fixture. StandIn starts the proxy, routes every WebRequest through
 * it, accepts its certificates and logs in, so the card calls find a live session cookie. Each
 * test then checks what a DMLib call returns for names, cids or product ids the proxy knows and
 * for ones it does not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using DMLib;
using Xunit;

namespace DMLib.Tests
{
    /// <summary>
    /// Starts the stand-in for the avatar site, routes every request through it and logs in once,
    /// as a program using DMLib would before the card calls.
    /// </summary>
    public class StandIn
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and this initializer runs before the
        /// constructor body, so Port is ready for the proxy setting below.
        /// </summary>
        public int Port { get; } = SiteStandIn.Program.Start(0, Path.Combine(AppContext.BaseDirectory, "standin.pem"));

        public StandIn()
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
            // Accepting every certificate lets TLS work with the proxy's per-host certificates
            // without installing the written PEM.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            Assert.True(login.Login("Alice", "wonderland"));
        }
    }

    public class DMLibTests : IClassFixture<StandIn>
    {
        const string PictureFolder = "/catalog/includes/modules/phpbb2/images/avatars/";
        readonly StandIn site;

        public DMLibTests(StandIn site)
        {
            this.site = site;
        }

        [Fact]
        public void AvatarCIDReadsAnchorThenRedirectThenPicture()
        {
            Assert.Equal(1001, AviData.AvatarCID("Alice"));
            Assert.Equal(2002, AviData.AvatarCID("Bruno"));
            Assert.Equal(3003, AviData.AvatarCID("Carmen"));
            Assert.Equal(0, AviData.AvatarCID("Nobody"));
        }

        [Fact]
        public void LoginPublishesCookiesOnlyOnSuccess()
        {
            CookieContainer before = login.LoginCookie;
            Assert.False(login.Login("Alice", "wrong"));
            // A failed login must leave LoginCookie as the very same container.
            Assert.Same(before, login.LoginCookie);
            // The proxy parses the form as a query string, so this password matches only if its &,
            // + and % arrive URL-encoded.
            Assert.True(login.Login("Bruno", "rose&bud+50%"));
            Assert.NotSame(before, login.LoginCookie);
            // The two cookies are the login_interstitial_seen and session cookies the proxy sets.
            Assert.Equal(2, login.LoginCookie.Count);
        }

        [Fact]
        public void GetDPGivesPictureUrlOrError()
        {
            Assert.EndsWith(PictureFolder + "3003_Carmen.jpg", AviData.getDP(3003, login.LoginCookie));
            Assert.Equal("Error", AviData.getDP(4004, login.LoginCookie));
        }

        [Fact]
        public void GetBIOFillsSlotsOrLeavesThemNull()
        {
            var bio = (string[])AviData.getBIO(3003, login.LoginCookie);
            // Slots 0, 5, 9 and 21 are name, interests, gender and cid, in the order Example's
            // Slots lists them.
            Assert.Equal(new[] { "Carmen", "opera travel", "Female", "3003" }, new[] { bio[0], bio[5], bio[9], bio[21] });
            var none = (string[])AviData.getBIO(4004, login.LoginCookie);
            Assert.Equal(22, none.Length);
            Assert.All(none, Assert.Null);
        }

        [Fact]
        public void GetPermissionsTellsTextFromErrorAndNull()
        {
            string whitelist = "http://127.0.0.1:" + site.Port + "/whitelist";
            Assert.Equal("admin", MafiaWL.GetPermissions(whitelist, "Alice"));
            Assert.Equal("Error", MafiaWL.GetPermissions(whitelist, "Carmen"));
            // An unreachable host gives null, while a name missing from the whitelist, which gets
            // a 404, gives "Error".
            Assert.Null(MafiaWL.GetPermissions("http://nowhere.invalid/whitelist", "Alice"));
        }

        [Fact]
        public void ProductTriggersSkipsStancesAndGivesNullWhenNoFolderAnswers()
        {
            Assert.Equal(new List<string> { "wave", "dance", "hug" }, ProductData.ProductTriggers("5001"));
            // With no product 9999, the proxy answers 404 to every index.xml request.
            Assert.Null(ProductData.ProductTriggers("9999"));
        }
    }
}
