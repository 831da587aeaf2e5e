/*
 * Checks that Impersonator switches the thread's Windows identity for the length of a using block
 * and restores it on dispose, with both plain and SecureString passwords. It also checks that a
 * failed logon throws Win32Exception and leaves the identity unchanged. The first two tests need a
 * local account named 'nobody' that accepts the password 'x'.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Security.Principal;
using Xunit;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class ImpersonatorTests
    {
        [Fact]
        public void Impersonator_RunsCodeAsAnotherUser_AndComesBack()
        {
            string self = WindowsIdentity.GetCurrent().Name;

            using (new Impersonator("nobody", null, "x"))
            {
                Assert.Equal("nobody", WindowsIdentity.GetCurrent().Name);
            }

            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void Impersonator_SecureStringPassword_WithNetworkLogin()
        {
            string self = WindowsIdentity.GetCurrent().Name;
            SecureString password = new SecureString();
            foreach (char c in "x") password.AppendChar(c);

            // Passes an empty domain and a network logon, unlike the null domain in the test
            // above.
            using (new Impersonator("nobody", "", password, LoginType.Network))
            {
                Assert.Equal("nobody", WindowsIdentity.GetCurrent().Name);
            }

            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void Impersonator_UnknownUser_ThrowsAndKeepsIdentity()
        {
            string self = WindowsIdentity.GetCurrent().Name;

            Win32Exception ex = Assert.Throws<Win32Exception>(() => new Impersonator("no-such-user-here", null, "x"));

            // The native error code of the failed logon is carried in the exception.
            Assert.Equal(1326, ex.NativeErrorCode);
            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
        }
    }
}
