// Stands in for the sign-in service's membership provider: checks and changes the passwords kept in
// the Users table. Users are made and managed elsewhere, so those members are not supported.
using System;
using System.Web.Security;

namespace SignIn
{
    /// <summary>
    /// Password checks and changes go through UsersTable against the stored hash, and GetUser
    /// builds a user from the stored name alone. The policy properties return fixed values.
    /// MaxInvalidPasswordAttempts, PasswordAttemptWindow and every user-management member throw
    /// NotSupportedException.
    /// </summary>
    public class UsersMembershipProvider : MembershipProvider
    {
        public override string ApplicationName { get; set; } = "/";

        public override bool EnablePasswordReset
        {
            get { return false; }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { throw new NotSupportedException(); }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return 0; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return 1; }
        }

        public override int PasswordAttemptWindow
        {
            get { throw new NotSupportedException(); }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return MembershipPasswordFormat.Hashed; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return ""; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return false; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return false; }
        }

        public override bool ValidateUser(string username, string password)
        {
            return UsersTable.CheckPassword(username, password);
        }

        /// <summary>
        /// False when the old password is wrong or the new one is shorter than
        /// MinRequiredPasswordLength.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (newPassword == null || newPassword.Length < MinRequiredPasswordLength || !UsersTable.CheckPassword(username, oldPassword))
            {
                return false;
            }
            return UsersTable.SetPassword(username, newPassword);
        }

        /// <summary>
        /// The user without e-mail, question or dates; null when there is no such user.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            string name = UsersTable.GetValue(username, "UserName");
            if (name == null)
            {
                return null;
            }
            return new MembershipUser(Name, name, name, null, null, null, true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException();
        }

        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException();
        }
    }
}
