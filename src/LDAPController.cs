/*
 * Links the domain account of the person at the browser to a local qmUser record. Index reads the
 * first qmConfig row and, when Active Directory sign-in is on, resolves the account name through
 * GetLDAP and looks for a qmUser with that Username. It hands the name, the PIN setting and any
 * matched user to the view. CreateUser resolves the name again and only adds a user when the
 * submitted LDAPID matches it. It reports the outcome to its view as a status string in
 * ViewBag.Message.
 */
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Helpers;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public class LDAPController : Controller
    {
        // GET: LDAP
        public ActionResult Index()
        {
            using (QMagicEntities qMagicEntities = new QMagicEntities())
            {
                qmConfig getSettings = qMagicEntities.qmConfig.FirstOrDefault();

                // Only the first qmConfig row is consulted, so its flags govern every request.
                if (getSettings.ActiveDirectoryEnabled)
                {
                    var usr = GetLDAP();
                    // The match on Username is exact; if GetLDAP failed, the lookup runs with its
                    // error text as the name.
                    qmUser getActiveDirectoryLoginUser = qMagicEntities.qmUser.Where(x => x.Username == usr).FirstOrDefault();

                    if (getActiveDirectoryLoginUser != null)
                    {
                        ViewBag.Name = usr;
                        ViewBag.AskPin = getSettings.UsePinForADLogin;
                        ViewBag.User = getActiveDirectoryLoginUser;

                        return View();
                    }
                    else
                    {
                        // ViewBag.User stays unset here, which is how the view can tell an
                        // unregistered account from a known one.
                        ViewBag.Name = usr;
                        ViewBag.AskPin = getSettings.UsePinForADLogin;

                        return View();
                    }


                }
                else
                {
                    // When Active Directory sign-in is turned off in qmConfig, no domain lookup is
                    // made and the clerk goes to the sign-in page.
                    return RedirectToAction("Index", "Home");
                }
            }
        }


        /// <summary>
        /// Sets ViewBag.Message to "OK++" when a row was saved, "ERR--" on a mismatch or a zero-row
        /// save, and "EXIST--" otherwise.
        /// </summary>
        public ActionResult CreateUser(string LDAPID, string Name, string PIN)
        {
            string currentUser = GetLDAP();
            // The submitted ID must equal the resolved account name ignoring case, so "JSMITH"
            // passes for "jsmith"; an empty ID is rejected before the database is opened.
            if (string.IsNullOrEmpty(LDAPID) || !string.Equals(LDAPID, currentUser, StringComparison.OrdinalIgnoreCase))
            {
                ViewBag.Message = "ERR--";
                return View();
            }

            using (QMagicEntities qMagicEntities = new QMagicEntities())
            {

                // Takes the first role returned whose name contains "Terminal" anywhere, not only
                // an exact match.
                qmUserRole getRole = qMagicEntities.qmUserRole.Where(x => x.UserRoleName.Contains("Terminal")).FirstOrDefault();
                qmUser checkUser = qMagicEntities.qmUser.Where(x => x.Username == LDAPID).FirstOrDefault();
                // The new user reuses the profile picture of the user with the lowest UserID.
                qmUser getProfilePicture = qMagicEntities.qmUser.OrderBy(x => x.UserID).FirstOrDefault();

                // An existing username and a missing Terminal role both end in "EXIST--".
                if (checkUser == null && getRole != null)
                {
                    // The PIN is not stored as given; its hash from UserHelper.HashPassword
                    // becomes the password.
                    qmUser createUser = new qmUser()
                    {
                        CorporateNumber = "LDAP",
                        CreationDate = DateTime.Now,
                        EMail = "ldap@directory.example",
                        FullName = Name,
                        Gender = true,
                        IsDeleted = false,
                        Password = UserHelper.HashPassword(PIN),
                        PhoneNumber = "999999",
                        ProfilePicture = getProfilePicture.ProfilePicture,
                        Username = LDAPID,
                        UserRoleID = getRole.UserRoleID,
                        CreatedUserID = 1
                    };

                    qMagicEntities.qmUser.Add(createUser);
                    qMagicEntities.Entry(createUser).State = System.Data.Entity.EntityState.Added;
                    int rs = qMagicEntities.SaveChanges();
                    // SaveChanges returns the number of entries written, so zero is reported as
                    // "ERR--".
                    if (rs > 0)
                    {
                        ViewBag.Message = "OK++";
                    }
                    else
                    {
                        ViewBag.Message = "ERR--";
                    }

                }
                else
                {
                    ViewBag.Message = "EXIST--";
                }
            }
            return View();
        }

        /// <summary>
        /// Tries in order the domain principal for the request's user, the principal the code runs
        /// as, the HTTP user name, then the logon identity. The first non-empty name wins.
        /// </summary>
        private string GetLDAP()
        {
            try
            {
                PrincipalContext principalContext = new PrincipalContext(ContextType.Domain);

                // Searches the domain for the authenticated request name and yields the SAM
                // account name, which has no domain prefix.
                UserPrincipal principal = UserPrincipal.FindByIdentity(principalContext, User.Identity.Name);
                if (principal == null)
                {
                    // UserPrincipal.Current is the account the code runs under, not necessarily
                    // the browser's user.
                    string LDAPName = UserPrincipal.Current.SamAccountName;
                    if (LDAPName == "")
                    {
                        string HTTPUserName = this.HttpContext.User.Identity.Name;

                        if (HTTPUserName == "")
                        {
                            string LogOnUserIdentityName = this.Request.LogonUserIdentity.Name;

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
                            return this.HttpContext.User.Identity.Name;
                        }
                    }
                    else
                    {
                        return LDAPName;
                    }

                }
                else
                {
                    return principal.SamAccountName;
                }

            }
            catch (Exception)
            {
                // Any exception returns the same string as finding no name, so callers cannot tell
                // the two apart.
                return "ERROR_FETCH_AD_USER_NAME";
            }
        }
    }
}
