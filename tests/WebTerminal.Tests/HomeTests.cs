using System.Collections.Generic;
using System.Web.Mvc;
using Dorrabex.QMagic.WebTerminal.Controllers;
using Xunit;

namespace Dorrabex.QMagic.WebTerminal.Tests
{
    public class HomeTests
    {
        [Fact]
        public void TerminalActionWithoutSessionUserGoesToSignIn()
        {
            Site.ResetDatabase();
            var Result = (RedirectToRouteResult)Site.Invoke(Site.Join(new TerminalController()), "WaitingList");
            Assert.Equal("Home", Result.RouteValues["controller"]);
            Assert.Equal("Index", Result.RouteValues["action"]);
        }

        [Fact]
        public void LoginWithoutLicenceAnswersSix()
        {
            Site.ResetDatabase();
            var Result = (RedirectToRouteResult)Site.Join(new HomeController()).Login(null);
            Assert.Equal("6", Result.RouteValues["err"]);
        }
    }
}
