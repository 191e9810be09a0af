using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;

namespace PelriRia.ExchangeUtils.MailPrintingService
{
    /// <summary>
    /// Class contains method helpers for setup acl entries for file system objects
    /// </summary>
    internal static class TasksShareUtility
    {
        /// <summary>
        /// Fixed net share name for the job folder; whatever creates the share and calls
        /// SetSharePermissions must use this same value.
        /// </summary>
        public const string PrintTasksShareName = "FenmeBexPrintTasks";
        /// <summary>
        /// Well-known SIDs are used rather than account names, because names such as NETWORK
        /// SERVICE are localized on non-English Windows.
        /// </summary>
        public const string NetworkServiceSID = "S-1-5-20";
        public const string LocalSystemSID = "S-1-5-18";
        public const string LocalServiceSID = "S-1-5-19";


        /// <summary>
        /// Sets access mask and control type for account in specific directory
        /// </summary>
        /// <param name="folderPath">path to directory</param>
        /// <param name="account">account name (ex. Domain\user)</param>
        /// <param name="rights">access mask</param>
        /// <param name="controlType">access control type: allow or deny</param>
        public static void SetFolderPermissions(string folderPath, string account,
                                                FileSystemRights rights, AccessControlType controlType)
        {
            if(String.IsNullOrEmpty(folderPath))
                throw new ArgumentException("folderPAth is null or empty");

            if(String.IsNullOrEmpty(account))
                throw new ArgumentException("account is null or empty");

            if(!Directory.Exists(folderPath))
                throw new FileNotFoundException(String.Format("Directory {0} does not exists", folderPath));

            // NTAccount does not resolve the name here; an unknown account fails later, when the
            // rule is built or applied.
            SetFolderPermissions(folderPath, new NTAccount(account), rights, controlType);
        }

        /// <summary>
        /// Sets access mask and control type for account in specific directory
        /// </summary>
        /// <param name="folderPath">path to directory</param>
        /// <param name="account">account security identifier</param>
        /// <param name="rights">access mask</param>
        /// <param name="controlType">access control type: allow or deny</param>
        public static void SetFolderPermissions(string folderPath, IdentityReference account,
                                                FileSystemRights rights, AccessControlType controlType)
        {
            if (String.IsNullOrEmpty(folderPath))
                throw new ArgumentException("folderPAth is null or empty");

            if (account == null)
                throw new ArgumentNullException("account");

            if (!Directory.Exists(folderPath))
                throw new FileNotFoundException(String.Format("Directory {0} does not exists", folderPath));

            // add permissions
            var directoryInfo = new DirectoryInfo(folderPath);
            var directorySecurity = directoryInfo.GetAccessControl();
            // The inherit flags make the rule reach files and subfolders created later in the job
            // folder, not only the folder itself.
            var rule = new FileSystemAccessRule(account, rights, 
                                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                                        PropagationFlags.None, controlType);
            // SetAccessRule replaces any existing rule of the same type for this account instead
            // of adding a second one, so repeated calls do not pile up entries.
            directorySecurity.SetAccessRule(rule);
            // Nothing changes on disk until this call; it needs permission to change the DACL and
            // throws otherwise.
            directoryInfo.SetAccessControl(directorySecurity);
        }

        /// <summary>
        /// Gets NTAccount by SID
        /// </summary>
        /// <param name="sid">security identifier</param>
        /// <returns>security identifier as ntaccount</returns>
        public static IdentityReference GetAccountFromSID(string sid)
        {
            if (String.IsNullOrEmpty(sid))
                throw new ArgumentException("sid is null or empty");

            // Throws ArgumentException when the string is not in valid S-1-... form.
            var identity = new SecurityIdentifier(sid);
            // Throws IdentityNotMappedException if the SID has no account on this machine or
            // domain.
            return identity.Translate(typeof(NTAccount));
        }
        
        /// <summary>
        /// Sets share access mask and control type for account in specific share
        /// </summary>
        /// <param name="shareName">shared folder net share name</param>
        /// <param name="account">account name (ex. Domain\user)</param>
        /// <param name="rights">access mask</param>
        /// <param name="controlType">access control type: allow or deny</param>
        public static void SetSharePermissions(string shareName, string account, 
                                               ShareAccessMask rights, AccessControlType controlType)
        {
            if(String.IsNullOrEmpty(shareName))
                throw new ArgumentException("shareName is null or empty");

            if(String.IsNullOrEmpty(account))
                throw new ArgumentException("account is null or empty");

            var ntaccount = new NTAccount(account);
            // The name must resolve here, otherwise Translate throws before any WMI work is done.
            var sid = (SecurityIdentifier)ntaccount.Translate(typeof (SecurityIdentifier));            

            byte[] sidbytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidbytes, 0);
            
            // Create trustee
            var trustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
            // Domain is left blank because the account name and SID are enough to identify the
            // trustee.
            trustee["Domain"] = "";
            trustee["Name"] = account;
            trustee["SID"] = sidbytes;
            
            // Create ACE
            var ace = new ManagementClass(new ManagementPath("Win32_Ace"), null);
            // Share access masks are the WMI share rights, not FileSystemRights values.
            ace["AccessMask"] = (UInt32)rights;
            ace["AceFlags"] = 3; // Container_inherit + object_inherit
            // Allow is 0 and Deny is 1 in both AccessControlType and the WMI AceType, so the enum
            // value passes straight through.
            ace["AceType"] = (UInt32)controlType;
            ace["Trustee"] = trustee;
            
            // Get share object
            var shareObject = new ManagementObject(String.Format(@"Win32_LogicalShareSecuritySetting.Name='{0}'", shareName));

            // Obtain share SD
            var result = shareObject.InvokeMethod("GetSecurityDescriptor", null, null);
            // WMI reports failure through ReturnValue rather than by throwing, so every call
            // result has to be checked.
            int returnValue = Convert.ToInt32(result.Properties["ReturnValue"].Value);
            if (returnValue != 0)
                throw new Exception(String.Format("Error when calling GetSecurityDescriptor. Error code : {0}.", returnValue));

            // Obtain SD in old format
            var oldSecurityDescriptor = result.Properties["Descriptor"].Value as ManagementBaseObject;
            if (oldSecurityDescriptor == null)
                throw new Exception("GetSecurityDescriptor returns null descriptor");

            // Obtain DACL
            var oldDacl = oldSecurityDescriptor["DACL"] as ManagementBaseObject[];
            // A null DACL means the share has no ACE list yet, so the new ACE becomes the only
            // entry.
            if (oldDacl == null)
                oldDacl = new ManagementBaseObject[] { ace };
            else
            {
                // The ACE is appended, not merged, so calling this twice for the same account
                // leaves two entries on the share.
                Array.Resize(ref oldDacl, oldDacl.Length + 1);
                oldDacl[oldDacl.Length - 1] = ace;                
            }
            oldSecurityDescriptor["DACL"] = oldDacl;
            
            // Assign new SD
            returnValue = Convert.ToInt32(shareObject.InvokeMethod("SetSecurityDescriptor", new object[] { oldSecurityDescriptor }));
            if (returnValue != 0)
                throw new Exception(String.Format("Error when calling SetSecurityDescriptor. Error code : {0}.", returnValue));
        }
    }
}
