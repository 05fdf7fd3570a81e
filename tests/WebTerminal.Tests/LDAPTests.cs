/*
 * Tests for the domain-account pages: when LDAPController shows an account at all, and how
 * CreateUser registers one.
 */
using System.Linq;
using System.Web.Mvc;
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Controllers;
using Dorrabex.QMagic.WebTerminal.Helpers;
using Xunit;

namespace Dorrabex.QMagic.WebTerminal.Tests
{
    public class LDAPTests
    {
        [Fact]
        public void IndexShowsTheDomainAccountOnlyWithDomainSignInOn()
        {
            Site.ResetDatabase(HomeTests.Users);
            // The seed leaves ActiveDirectoryEnabled off, so even a domain account is sent back to
            // Home/Index.
            var Off = (RedirectToRouteResult)Site.Join(new LDAPController(), UserName: "CORP\\clerk").Index();
            Assert.Equal("Home", Off.RouteValues["controller"]);
            Assert.Equal("Index", Off.RouteValues["action"]);

            // With both flags on, the view gets the name after the backslash, AskPin from
            // UsePinForADLogin and the matching qmUser row.
            Site.ResetDatabase(HomeTests.Users, "UPDATE qmConfig SET ActiveDirectoryEnabled = 1, UsePinForADLogin = 1;");
            var On = (ViewResult)Site.Join(new LDAPController(), UserName: "CORP\\clerk").Index();
            Assert.Equal("clerk", On.ViewBag.Name);
            Assert.True(On.ViewBag.AskPin);
            Assert.Equal("Clerk One", ((qmUser)On.ViewBag.User).FullName);
        }

        [Fact]
        public void CreateUserRegistersTheSignedInAccountOnce()
        {
            Site.ResetDatabase(HomeTests.Users);
            // The PIN is stored as UserHelper.HashPassword of it, and the account gets role 1, the
            // seeded terminal role.
            var Created = (ViewResult)Site.Join(new LDAPController(), UserName: "CORP\\newcomer").CreateUser("newcomer", "New Comer", "4321");
            Assert.Equal("OK++", Created.ViewBag.Message);
            using (QMagicEntities db = new QMagicEntities())
            {
                var User = db.qmUser.Single(x => x.Username == "newcomer");
                Assert.Equal(UserHelper.HashPassword("4321"), User.Password);
                Assert.Equal(1, User.UserRoleID);
            }

            // Registering the same name again answers EXIST--.
            var Again = (ViewResult)Site.Join(new LDAPController(), UserName: "CORP\\newcomer").CreateUser("newcomer", "New Comer", "4321");
            Assert.Equal("EXIST--", Again.ViewBag.Message);

            // Asking for a name other than the signed-in account's answers ERR--.
            var Other = (ViewResult)Site.Join(new LDAPController(), UserName: "CORP\\newcomer").CreateUser("clerk", "Clerk", "1");
            Assert.Equal("ERR--", Other.ViewBag.Message);
        }
    }
}
