// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have.
// It holds only what the sign-in pages call: a domain context, the lookup of an account by
// its identity name, and the account that the process runs as. No directory server is asked.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType)
        {
            ContextType = contextType;
        }

        public ContextType ContextType { get; private set; }
    }

    public class UserPrincipal
    {
        public string SamAccountName { get; private set; }

        // "DOMAIN\bob" gives the account bob; an empty name finds no account.
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (string.IsNullOrEmpty(identityValue))
            {
                return null;
            }
            return new UserPrincipal { SamAccountName = identityValue.Substring(identityValue.LastIndexOf('\\') + 1) };
        }

        public static UserPrincipal Current
        {
            get { return new UserPrincipal { SamAccountName = Environment.UserName }; }
        }
    }
}
