/*
 * xUnit tests for HomeController's sign-in, sign-out and language actions, and for the sign-in
 * guard on TerminalController. Each test rebuilds the database with Site.ResetDatabase and its SQL
 * seed. It then drives a controller that Site.Join gives a session dictionary, cookies or a
 * Windows user name, and checks the result and the rows left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Controllers;
using Dorrabex.QMagic.WebTerminal.Helpers;
using Xunit;

namespace Dorrabex.QMagic.WebTerminal.Tests
{
    public class HomeTests
    {
        /// <summary>
        /// Seed shared with the other test classes: one 'Terminal User' role and the user clerk,
        /// which the tests expect to get ID 1 in both tables.
        /// </summary>
        public const string Users =
            "INSERT INTO qmUserRole (UserRoleName) VALUES ('Terminal User');" +
            "INSERT INTO qmUser (Username, Password, FullName, CreationDate, Gender, IsDeleted, UserRoleID, CreatedUserID, ProfilePicture) " +
            "VALUES ('clerk', 'x', 'Clerk One', '2026-01-01 00:00:00', 1, 0, 1, 1, 'face.png');";

        [Fact]
        public void TerminalActionWithoutSessionUserGoesToSignIn()
        {
            Site.ResetDatabase();
            // No session user is set, so the redirect comes from IsLoggedAttribute before
            // WaitingList runs.
            var Result = (RedirectToRouteResult)Site.Invoke(Site.Join(new TerminalController()), "WaitingList");
            Assert.Equal("Home", Result.RouteValues["controller"]);
            Assert.Equal("Index", Result.RouteValues["action"]);
        }

        [Fact]
        public void IndexSignsInAgainFromTheRememberMeCookie()
        {
            Site.ResetDatabase(Users);
            var Cookies = new HttpCookieCollection();
            var Cookie = new HttpCookie("MagicUserCookie");
            Cookie.Values.Add("UserID", "1");
            Cookies.Add(Cookie);
            var Session = new Dictionary<string, object>();
            // Only the cookie's UserID is given; Index signs in from it, stores the int 1 as
            // MagicUser and redirects to Terminal.
            var Result = (RedirectToRouteResult)Site.Join(new HomeController(), Session, Cookies).Index(null);
            Assert.Equal("Terminal", Result.RouteValues["controller"]);
            Assert.Equal(1, Session["MagicUser"]);
        }

        [Fact]
        public void IndexWithDomainSignInSendsAnUnregisteredAccountToRegistration()
        {
            Site.ResetDatabase(Users, "UPDATE qmConfig SET ActiveDirectoryEnabled = 1;");
            // With domain sign-in on, the name after the backslash is matched to Username:
            // newcomer has no row and goes to LDAP, while clerk does and gets a view.
            var Result = (RedirectToRouteResult)Site.Join(new HomeController(), UserName: "CORP\\newcomer").Index(null);
            Assert.Equal("LDAP", Result.RouteValues["controller"]);

            var Registered = (ViewResult)Site.Join(new HomeController(), UserName: "CORP\\clerk").Index(null);
            Assert.Equal("clerk", Registered.ViewBag.Name);
        }

        [Fact]
        public void LoginWithoutLicenceAnswersSix()
        {
            Site.ResetDatabase(Users);
            // No licence row is seeded, so Login answers with err 6 in the route values.
            var Result = (RedirectToRouteResult)Site.Join(new HomeController()).Login(null);
            Assert.Equal("6", Result.RouteValues["err"]);
        }

        [Fact]
        public void LogoutLogsAndEndsTheOpenTicketsButTheLatest()
        {
            // User 1 has tickets 1, 2 and 3, called at 09:01, 09:03 and 09:02, and ticket 4 is
            // user 2's. Logout ends 1 and 3, keeps 2, user 1's latest call, and leaves 4 alone, so
            // 2 and 4 stay open.
            Site.ResetDatabase(Users,
                "INSERT INTO qmTicket (BranchID, ServiceID, SegmentID, TicketNumber, PrintTime, CallingTime, CalledUserID) VALUES " +
                "(1, 1, 1, 1, '2026-01-01 09:00:00', '2026-01-01 09:01:00', 1), (1, 1, 1, 2, '2026-01-01 09:00:00', '2026-01-01 09:03:00', 1), " +
                "(1, 1, 1, 3, '2026-01-01 09:00:00', '2026-01-01 09:02:00', 1), (1, 1, 1, 4, '2026-01-01 09:00:00', '2026-01-01 09:00:00', 2);");
            var Session = new Dictionary<string, object> { { "MagicUser", 1 } };
            var Controller = Site.Join(new HomeController(), Session);
            // Gives Logout a cookie to expire; the test then checks that its Expires lies in the
            // past.
            Controller.Response.Cookies.Add(new HttpCookie("MagicUserCookie"));
            Controller.Logout();

            Assert.Null(Session["MagicUser"]);
            Assert.True(Controller.Response.Cookies["MagicUserCookie"].Expires < DateTime.Now);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.Equal("LOGOUT", db.qmLoginLog.Single(x => x.UserID == 1).Process);
                Assert.Equal(new int?[] { 2, 4 }, db.qmTicket.Where(x => x.EndTime == null).OrderBy(x => x.TicketNumber).Select(x => x.TicketNumber).ToArray());
            }
        }

        [Fact]
        public void SelectLanguageTurnsThePagesOfTheSessionToArabicAndBack()
        {
            var Session = new Dictionary<string, object>();
            var Controller = Site.Join(new HomeController(), Session);
            Controller.SelectLanguage("ar");
            Assert.Equal("تسجيل الدخول", LanguageHelper.Word(Session["MagicLanguage"], "Sign in"));
            Assert.Equal("rtl", LanguageHelper.Direction(Session["MagicLanguage"]));

            Controller.SelectLanguage("en");
            Assert.Equal("Sign in", LanguageHelper.Word(Session["MagicLanguage"], "Sign in"));
            Assert.Equal("ltr", LanguageHelper.Direction(Session["MagicLanguage"]));
        }
    }
}
