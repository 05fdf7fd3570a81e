/*
 * Gives the tests a fresh SQLite database and controllers that run without a web host.
 * ResetDatabase deletes the database file, rebuilds it from schema.sql and runs any extra SQL in
 * order. Join gives a controller a mocked HTTP context built from the caller's session, cookies
 * and form. Invoke needs that context: it runs one action through MVC's invoker and keeps the
 * result unrendered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Moq;

namespace Dorrabex.QMagic.WebTerminal.Tests
{
    // A fresh database from the shipped schema, and controllers joined to a fake request.
    public static class Site
    {
        // Mono's first HttpCookie puts the web configuration, which finds no Web.config outside a
        // host, in place of the tests' App.config; the App.config is put back.
        static Site()
        {
            // The current config system is read from its private static field before the cookie is
            // made and written back afterwards.
            FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object AppConfig = ConfigSystem.GetValue(null);
            new HttpCookie("MagicUserCookie");
            ConfigSystem.SetValue(null, AppConfig);
        }

        public static void ResetDatabase(params string[] Sql)
        {
            string DbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QMagic.test.db");
            // Pooled connections from an earlier reset could still hold the file open, so they are
            // closed before the delete.
            SQLiteConnection.ClearAllPools();
            // File.Delete does not throw when the file is absent, and opening the connection then
            // creates an empty file.
            File.Delete(DbFile);
            using (var Connection = new SQLiteConnection("data source=" + DbFile))
            {
                Connection.Open();
                // schema.sql always runs first, then each extra string in the order passed; a
                // failing statement throws and leaves the database half built.
                foreach (string Text in new[] { File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")) }.Concat(Sql))
                {
                    using (var Command = new SQLiteCommand(Text, Connection))
                    {
                        Command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// A null Session, Cookies or Form becomes empty. The session wraps the caller's own
        /// dictionary, so values the action stores can be read back from it. An empty UserName
        /// gives an unauthenticated identity.
        /// </summary>
        public static T Join<T>(T Controller, Dictionary<string, object> Session = null, HttpCookieCollection Cookies = null, NameValueCollection Form = null, string UserName = "") where T : Controller
        {
            var Request = new Mock<HttpRequestBase>();
            Request.SetupGet(r => r.Cookies).Returns(Cookies ?? new HttpCookieCollection());
            Request.SetupGet(r => r.Form).Returns(Form ?? new NameValueCollection());
            Request.SetupGet(r => r.QueryString).Returns(new NameValueCollection());
            Request.SetupGet(r => r.UserHostAddress).Returns("127.0.0.1");
            // The same collection is returned on every read, so cookies the action sets stay on
            // it.
            var ResponseCookies = new HttpCookieCollection();
            var Response = new Mock<HttpResponseBase>();
            Response.SetupGet(r => r.Cookies).Returns(ResponseCookies);
            var Context = new Mock<HttpContextBase>();
            Context.SetupGet(c => c.Session).Returns(new FakeSession { Store = Session ?? new Dictionary<string, object>() });
            Context.SetupGet(c => c.Request).Returns(Request.Object);
            Context.SetupGet(c => c.Response).Returns(Response.Object);
            Context.SetupGet(c => c.Items).Returns(new Dictionary<object, object>());
            Context.SetupGet(c => c.User).Returns(new GenericPrincipal(new GenericIdentity(UserName), null));
            var Route = new RouteData();
            // TerminalController becomes "Terminal"; every "Controller" in the type name is
            // removed.
            Route.Values["controller"] = typeof(T).Name.Replace("Controller", "");
            Controller.ControllerContext = new ControllerContext(Context.Object, Route, Controller);
            return Controller;
        }

        // Runs an action as MVC does, filters included, and gives back its result unexecuted.
        public static ActionResult Invoke(Controller Controller, string Action)
        {
            var Invoker = new CapturingInvoker();
            Controller.ValueProvider = new NameValueCollectionValueProvider(new NameValueCollection(), null);
            Controller.ControllerContext.RouteData.Values["action"] = Action;
            // The found-or-not flag is ignored, so for an unknown action Result stays null.
            Invoker.InvokeAction(Controller.ControllerContext, Action);
            return Invoker.Result;
        }

        /// <summary>
        /// Only the indexer and Timeout are overridden; other members keep the base class behaviour
        /// of throwing NotImplementedException.
        /// </summary>
        class FakeSession : HttpSessionStateBase
        {
            public Dictionary<string, object> Store;

            public override object this[string name]
            {
                get { return Store.ContainsKey(name) ? Store[name] : null; }
                set { Store[name] = value; }
            }

            public override int Timeout { get; set; }
        }

        class CapturingInvoker : ControllerActionInvoker
        {
            public ActionResult Result;

            /// <summary>
            /// Stores the result instead of executing it, so no view is rendered.
            /// </summary>
            protected override void InvokeActionResult(ControllerContext controllerContext, ActionResult actionResult)
            {
                Result = actionResult;
            }
        }
    }
}
