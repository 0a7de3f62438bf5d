/* Stand-in for QlClr, the biometric framework that identifies the user with a device; it is not
 * rebuilt here. The identified user is the one logged on to this machine. */
using System;
using System.Runtime.InteropServices;

namespace QlClr
{
    public class BioFrame
    {
        static readonly BioFrame _bioFrame = new BioFrame();

        public static BioFrame GetBioFrame()
        {
            return _bioFrame;
        }
        /* always the same user object, so its UserIdentity compares equal with == */
        public IdentifiedUser CurrentIdentifiedUser { get; } = new IdentifiedUser(Environment.UserName);
    }

    public class IdentifiedUser
    {
        IntPtr _passport;

        public IdentifiedUser(string userName)
        {
            UserIdentity = new UserIdentity(userName);
        }
        public UserIdentity UserIdentity { get; private set; }

        /* a handle that the password-bank library turns back into this user */
        public IntPtr GetPassport()
        {
            if (_passport == IntPtr.Zero)
                _passport = GCHandle.ToIntPtr(GCHandle.Alloc(this));
            return _passport;
        }
    }

    public class UserIdentity
    {
        public UserIdentity(string userName)
        {
            UserName = userName;
        }
        public string UserName { get; private set; }
    }
}
