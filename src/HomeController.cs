/*
 * Handles sign-in for the web terminal. The index action resumes a login from the session or a
 * remembered cookie, or, when directory sign-in is enabled, resolves the Windows account name and
 * prefills the login view. The login post first checks the newest license record against the
 * configured place name, its expiry date and the database's device and branch counts, then checks
 * the posted credentials, writes a login log row and stores the user ID in session and optionally
 * a cookie. Success redirects to the Terminal controller; failures return to the index with a
 * numeric err code. The session key "MagicUser" holding the user ID is the state every action
 * reads or writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Web;
using System.Web.Mvc;
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Helpers;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Web.UI;
using System.Text.RegularExpressions;
namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public class HomeController : Controller
    {
        // GET: /Home/

        public ActionResult Index(string err)
        {
            // Zero means no signed-in user was found; a stored ID of zero is treated the same way.
            int UserID = 0;

                // Session dolu ise
                if (Session["MagicUser"] != null)
                {
                    // The session value wins over the cookie, so the cookie is read only when the
                    // session is empty.
                    UserID = Convert.ToInt32(Session["MagicUser"]);
                }
                else if (Request.Cookies["MagicUserCookie"] != null && Request.Cookies["MagicUserCookie"].Values["UserID"] != null) // Cookie varmı diye bakıyoruz
                {
                    UserID = Convert.ToInt32(Request.Cookies["MagicUserCookie"].Values["UserID"]);
                }
                // Any err value skips the automatic re-login, so a redirect back from a failed
                // login shows its error instead of looping into the terminal.
                if (UserID != 0 && err == null)
                {
                    using (QMagicEntities db = new QMagicEntities())
                    {
                        var user = db.qmUser.Find(UserID);

                        // If the stored ID no longer matches a user, nothing is redirected and the
                        // plain login view is shown.
                        if (user != null)
                        {
                            // Cookie Kay
                            HttpCookie aCookie = new HttpCookie("MagicUserCookie");
                            aCookie.Values.Add("UserID", user.UserID.ToString());
                            // Re-issuing the cookie on each visit pushes its expiry one month past
                            // the latest visit.
                            aCookie.Expires = DateTime.Now.AddMonths(1);
                            Response.Cookies.Add(aCookie);
                            // Login Olmus
                            user.qmUserRole = db.qmUserRole.Where(role => role.UserRoleID == user.UserRoleID).SingleOrDefault();

                            Session["MagicUser"] = user.UserID;
                            // Session.Timeout is in minutes, so a cookie-resumed login lasts 30
                            // minutes idle, much shorter than a form login.
                            Session.Timeout = 30;
                            return RedirectToAction("", "Terminal");
                        }
                    }
                }
                else
                {
                    // Active Direcotry Enabled mı?
                    using (QMagicEntities db = new QMagicEntities())
                    {
                        // Directory settings come from the first config row only.
                        var config = db.qmConfig.FirstOrDefault();
                        if (config.ActiveDirectoryEnabled)
                        {
                            /// AD yapısı aktif ise

                            string name = GetLDAP();
                            // The account name from GetLDAP is matched exactly against Username;
                            // the fallback text it returns on failure is looked up the same way.
                            var user = db.qmUser.Where(x => x.Username == name).FirstOrDefault();
                            if (user != null)
                            {
                                ViewBag.Name = name;
                                // The view uses these values to greet the directory user and
                                // decide whether to ask for a PIN.
                                ViewBag.AskPin = config.UsePinForADLogin;
                                ViewBag.User = user;
                            }
                            else
                            {
                                // A directory account with no matching user is sent to the LDAP
                                // controller instead of the login form.
                                return RedirectToAction("Index", "LDAP",new { a = true});
                            }
                        }
                    }
                 }      

            // Kullanıcı bilgileri boş ise
            ViewBag.ErrorCode = err;
            return View();
        }
        /// <summary>
        /// Resolves the current Windows account name through a chain of fallbacks: the domain
        /// principal for the request identity, then the process's current principal, then the HTTP
        /// user name, then the logon identity name. It returns the fixed error text when every
        /// source is empty or any lookup throws.
        /// </summary>
        string GetLDAP()
        {

            try
            {

                var ctx = new PrincipalContext(ContextType.Domain);

                var user = UserPrincipal.FindByIdentity(ctx, User.Identity.Name);

                if (user == null)
                {
                    string LDAPName = UserPrincipal.Current.SamAccountName;
                    // Only an exactly empty string moves to the next source; a null from any
                    // source is returned as is.
                    if (LDAPName == "")
                    {
                        string HTTPUserName = HttpContext.User.Identity.Name;
                        if (HTTPUserName == "")
                        {
                            string LogOnUserIdentityName = Request.LogonUserIdentity.Name;
                            if (LogOnUserIdentityName == "")
                            {
                                return "ERROR_FETCH_AD_USER_NAME";
                            }
                            else
                            {
                                return LogOnUserIdentityName;
                            }
                        }
                        else
                        {
                            return HttpContext.User.Identity.Name;
                        }
                    }
                    else
                    {
                        return LDAPName;
                    }

                }
                else
                {
                    return user.SamAccountName;


                }
            }
            catch (Exception)
            {
                // Any exception, such as no reachable domain, yields the same error text as an
                // empty name.
                return "ERROR_FETCH_AD_USER_NAME";
            }


        }
        //
        // POST: /Login
        [HttpPost]
        public ActionResult Login(string ldap)
        {
            // User tablosundan şifre ve username kontrol ediyor ilerliyecek.        
            QMagicEntities db = new QMagicEntities();
            string LicenseCode = "";
            DateTime ExpireDateLic = new DateTime();
            int LicenseBranchCount = 0, LicenseKioskCount = 0, LicenseDigitalSignageCount = 0, LicenseTerminalCount = 0, LicenseCounterDisplayCount = 0; int SysBranchCount = 0, SysKioskCount = 0, SysDigitalSignageCount = 0, SysTerminalCount = 0, SysCounterDisplayCount = 0, SysMainDisplayCount = 0;
            var licenseData = db.qmLicense.OrderByDescending(x => x.LicenseID).FirstOrDefault();
            var configData = db.qmConfig.FirstOrDefault();
            bool ACTIVE_DIRECTORY = false;
            string username=null;
            // Active DIrectory Logonu mu? sormak lazım
            if (ldap != null)
            {
                // Only the exact text "true" turns on directory mode; null or any other value
                // keeps the normal password check.
                if (ldap == "true")
                    ACTIVE_DIRECTORY = true;
                else
                    ACTIVE_DIRECTORY = false;
            
            }
            if (licenseData != null)
            {
                // The decrypted license is a '|' separated record: place name, expiry date, then
                // licensed counts of branches, kiosks, digital signage, terminals, counter
                // displays and main displays in fields 2 to 7. Too few fields make the indexing
                // below throw.
                string Decrypted = CryptoHelper.Decrypt(licenseData.LicenseCode, "LICENSE_KEY_PLACEHOLDER");
                string[] DecryptedArr = Decrypted.Split('|');
                LicenseCode = DecryptedArr[0];
                // A license issued for another place name fails with the same err 5 as exceeding a
                // count.
                if (configData.PlaceName == LicenseCode)
                {
                    // Expiry is compared with the local clock including time of day, so the
                    // license still passes at the exact expiry instant.
                    ExpireDateLic = DateTime.Parse(DecryptedArr[1]);
                    if (DateTime.Now <= ExpireDateLic)
                    {
                        
                            /* V2 YAPISI */
                            /* Şube Sayısını Kontrol et */
                            /* LİSANSLAR KONTROL ET */

                            SysBranchCount = db.qmBranch.Count();
                            SysKioskCount = db.qmKiosk.Count();
                            SysDigitalSignageCount = db.qmDigitalSignage.Count();
                            SysTerminalCount = db.qmTerminal.Count();
                        SysCounterDisplayCount = db.qmCounterDisplay.Count();
                        SysMainDisplayCount = db.qmMainDisplay.Count();
                        LicenseBranchCount = int.Parse(DecryptedArr[2]);
                            LicenseKioskCount = int.Parse(DecryptedArr[3]);
                            LicenseDigitalSignageCount = int.Parse(DecryptedArr[4]);
                            LicenseTerminalCount = int.Parse(DecryptedArr[5]);
                            LicenseCounterDisplayCount = int.Parse(DecryptedArr[6]);

                        string strLicenseMainDisplayConnectionCount = DecryptedArr[7].ToString();
                        // Strips everything except tab, newlines and printable ASCII before
                        // parsing, so for example "12" followed by trailing control bytes parses
                        // as 12 instead of throwing.
                        string strippedString = Regex.Replace(strLicenseMainDisplayConnectionCount, @"[^\x09\x0A\x0D\x20-\x7E]", "");
                        int LicenseMainDisplayConnectionCount = int.Parse(strippedString);


                        // Every database count must be at or below its licensed count. For
                        // example, 3 licensed branches with 3 rows passes, but a fourth branch row
                        // sends every login to err 5.
                        if (LicenseBranchCount >= SysBranchCount && LicenseKioskCount >= SysKioskCount && LicenseDigitalSignageCount >= SysDigitalSignageCount && LicenseTerminalCount >= SysTerminalCount && LicenseCounterDisplayCount >= SysCounterDisplayCount && LicenseMainDisplayConnectionCount >= SysMainDisplayCount)
                        {
                                // USER BİLGİLERİ
                            username = Request.Form["txtUsername"];
                            string userPassword = "";
                            // Directory mode without a PIN compares the posted value directly
                            // against the stored Password column; in every other case the posted
                            // text is hashed first so it can match the stored hash.
                            if (ACTIVE_DIRECTORY)
                            {
                                // PIN YAPISI KONTROL ET: PIN soruluyorsa CreateUser'daki gibi hash'lenir
                                userPassword = configData.UsePinForADLogin ? UserHelper.HashPassword(Request.Form["txtPassword"]) : Request.Form["txtPassword"];

                            }
                            else
                            {
                                // NORMAL YAPI ISE BURASI ÇALIŞSIN
                                userPassword = UserHelper.HashPassword(Request.Form["txtPassword"]);

                            }
                            string remember = Request.Form["chkRemember"];

                            // User Kontrolu
                            var user = db.qmUser.FirstOrDefault(x => x.Username == username && x.Password == userPassword);
                            // A deleted user with correct credentials is told apart from a wrong
                            // password (err 3 versus err 1), and both attempts are logged.
                            if (user != null && user.IsDeleted==false)
                            {
                                // Login kaydedelim
                                qmLoginLog oLog = new qmLoginLog { AttemptDate = DateTime.Now, Process = "LOGIN", Result = "OK" , TryUsername=username, TryPassword="***"};
                                db.qmLoginLog.Add(oLog);
                                db.SaveChanges();
                                // Cookie Kay
                                if (remember == "on")
                                {
                                    HttpCookie aCookie = new HttpCookie("MagicUserCookie");
                                    aCookie.Values.Add("UserID", user.UserID.ToString());
                                    aCookie.Expires = DateTime.Now.AddMonths(1);
                                    Response.Cookies.Add(aCookie);
                                }
                                // Login Olmus
                                Session["MagicUser"] = user.UserID;
                                // 30 * 30 * 16 is 14400 minutes, ten days of idle time for a form
                                // login.
                                Session.Timeout = 30 * 30 * 16;



                                user.qmUserRole = db.qmUserRole.Where(role => role.UserRoleID == user.UserRoleID).SingleOrDefault();

                                return RedirectToAction("", "Terminal");
                            }
                            else if (user != null && user.IsDeleted == true)
                            {
                                qmLoginLog oLog = new qmLoginLog { AttemptDate = DateTime.Now, Process = "LOGIN", Result = "ERR", TryUsername = username, TryPassword = "***" };
                                db.qmLoginLog.Add(oLog);
                                db.SaveChanges();
                                return RedirectToAction("", new { err = "3" });
                            }
                            else
                            {
                                qmLoginLog oLog = new qmLoginLog { AttemptDate = DateTime.Now, Process = "LOGIN", Result = "ERR", TryUsername = username, TryPassword = "***" };
                                db.qmLoginLog.Add(oLog);

                                db.SaveChanges();
                                return RedirectToAction("", new { err = "1" });
                            }

                        }
                        else
                        {
                            // Too many devices or branches for the license.
                            return RedirectToAction("", new { err = "5" });
                        }
                    }
                    else
                    {
                        // The license date has passed.
                        return RedirectToAction("", new { err = "4" });
                    }
                }
                else
                {
                    return RedirectToAction("", new { err = "5" });

                }
            }
            else
            {
                // No license row exists at all.
                return RedirectToAction("", new { err = "6" });
            }
        }
        // GET: /Home/ Logout
        public ActionResult Logout()
        {
            using (QMagicEntities db = new QMagicEntities())
            {
                // Convert.ToInt32 turns a null session value into 0, so a logout without a session
                // logs user ID 0.
                qmLoginLog oLog = new qmLoginLog { AttemptDate = DateTime.Now, Process = "LOGOUT", Result = "OK", UserID = Convert.ToInt32(Session["MagicUser"]) };
                db.qmLoginLog.Add(oLog);
                db.SaveChanges();
            }
            using (QMagicEntities db = new QMagicEntities())
            {
                int UserID = Convert.ToInt32(Session["MagicUser"]);
                // Open tickets called by this user, newest call first; Skip(1) leaves the newest
                // open and closes the rest. For calls at 9:00, 9:05 and 9:10, only 9:10 stays
                // open.
                var tickets = db.qmTicket.Where(x => x.CalledUserID == UserID && x.EndTime == null).OrderByDescending(x => x.CallingTime).Skip(1).ToList();
                foreach (var Ticketitem in tickets)
                {
                    // Saving inside the loop stores each end time as it is set instead of in one
                    // batch.
                    Ticketitem.EndTime = DateTime.Now;
                    db.SaveChanges();
                }
            }

            HttpCookie MyCookie = Response.Cookies["MagicUserCookie"];
            // An expiry in the past makes the browser drop the cookie.
            MyCookie.Expires = DateTime.Now.AddYears(-1);
            MyCookie.Values.Remove("UserID");
            MyCookie.Values.Clear();
            Response.Cookies.Remove("MagicUserCookie");
            Response.Cookies.Clear();
            // The expired cookie is added after the clearing, so the browser is told to delete it.
            Response.Cookies.Add(MyCookie);
            Session["MagicUser"] = null;
            // The language choice is cleared too, so the next visitor starts from the default
            // language.
            Session["MagicLanguage"] = null;
            return RedirectToAction("", "Home");
        }
        public ActionResult SelectLanguage(string LanguageCode)
        {
            // The code is stored without checking it against any list; the Home redirect re-enters
            // Index with it in place.
            Session["MagicLanguage"] = LanguageCode;
            return RedirectToAction("", "Home");
        }
    }
}
