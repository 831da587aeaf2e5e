/*
 * Impersonates a Windows account on the calling thread, from a plain or SecureString password,
 * until the object is disposed or finalized. Each constructor first reverts any current
 * impersonation, then logs the account on, duplicates the token and impersonates the duplicate,
 * keeping only the resulting context. Dispose or the finalizer undoes that context, and any logon
 * or duplication failure is thrown as a Win32Exception from the constructor.
 */
using System;
using System.Security.Principal;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Security;


namespace Aldetix.CodeLibrary.Utils
{
  /// <summary>
  ///   Impersonation class (IDisposable)
  /// </summary>
  public class Impersonator : IDisposable
  {
    #region Local constants
    private const int LOGON32_LOGON_INTERACTIVE = 2;
    /// <summary>
    /// Passed as dwLogonProvider by both ImpersonateValidUser overloads.
    /// </summary>
    private const int LOGON32_PROVIDER_DEFAULT = 0;
    #endregion

    #region DLL imports
    /// <summary>
    /// Used by the string overload; LogonUser returns nonzero on success, and SetLastError lets the
    /// caller read the failure code afterwards.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
    /// <summary>
    /// Same entry point, but the password is taken as a pointer to the unmanaged Unicode copy made
    /// from a SecureString.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int LogonUser2(string lpszUserName, string lpszDomain, IntPtr Password, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool RevertToSelf();
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
    #endregion

    #region private data
    /// <summary>
    /// Assigned only once impersonation has succeeded, and cleared after Undo, so null means
    /// nothing is left to revert.
    /// </summary>
    private WindowsImpersonationContext impersonationContext;
    #endregion

    #region Public methods
    /// <summary>
    ///   constructor for impersonator
    /// </summary>
    public Impersonator(string userName, string domainName, string password)
    {
      // Impersonation is active as soon as the constructor returns; a failed logon leaves no
      // object to dispose.
      ImpersonateValidUser(userName, domainName, password, LoginType.Interactive);
    }

    public Impersonator(string userName, string domainName, string password, LoginType loginType)
    {
      // loginType is cast to int and passed as dwLogonType.
      ImpersonateValidUser(userName, domainName, password, loginType);
    }

    public Impersonator(string userName, string domainName, SecureString password)
    {
      ImpersonateValidUser(userName, domainName, password, LoginType.Interactive);
    }

    public Impersonator(string userName, string domainName, SecureString password, LoginType loginType)
    {
      ImpersonateValidUser(userName, domainName, password, loginType);
    }

    /// <summary>
    ///   dispose
    /// </summary>
    public void Dispose()
    {
      // Undo comes first so the thread gets its own identity back before the finalizer is
      // suppressed; a second Dispose finds the context null and does nothing.
      UndoImpersonation();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    ///   destructor to ensure that we've undone our impersonation
    /// </summary>
    ~Impersonator()
    {
      // Reached only when Dispose was never called.
      UndoImpersonation();
    }
    #endregion

    #region Private methods
    /// <summary>
    ///   impersonate
    /// </summary>
    private void ImpersonateValidUser(string userName, string domainName, string password, LoginType loginType)
    {
      try
      {
        // if we crash like this, we'll leave a handle open to the token

        // null cleanups
        if (domainName == null || domainName.Length <= 0)
        {
          // An empty domain is passed to LogonUser as null rather than as an empty string.
          domainName = null;
        }

        // class state
        WindowsIdentity tempWindowsIdentity = null;
        IntPtr userToken = IntPtr.Zero;
        IntPtr userTokenDuplication = IntPtr.Zero;

        try
        {
          // Reverting first means the logon and duplication run under the process identity rather
          // than an earlier impersonation still on this thread.
          if (RevertToSelf())
          {
            if (LogonUser(userName, domainName, password, (int)loginType, LOGON32_PROVIDER_DEFAULT, ref userToken) != 0)
            {
              // The impersonation context is built from the duplicate, not the logon token; both
              // raw handles are then closed in the finally block.
              if (DuplicateToken(userToken, 2, ref userTokenDuplication) != 0)
              {
                tempWindowsIdentity = new WindowsIdentity(userTokenDuplication);
                impersonationContext = tempWindowsIdentity.Impersonate();
              }
              else
              {
                // The error code is read straight after the failed call, before any other interop
                // call can overwrite it.
                int error = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(error);
              }
            }
            else
            {
              int error = Marshal.GetLastWin32Error();
              throw new System.ComponentModel.Win32Exception(error);
            }
          }
          else
          {
            int error = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(error);
          }
        }
        finally
        {
          // Runs on success and failure alike; a handle still at IntPtr.Zero was never opened and
          // is skipped.
          if (userToken != IntPtr.Zero)
          {
            CloseHandle(userToken);
          }
          if (userTokenDuplication != IntPtr.Zero)
          {
            CloseHandle(userTokenDuplication);
          }
        }
      }
      catch (Exception)
      {
        throw;
      }
    }

    private void ImpersonateValidUser(string userName, string domainName, SecureString password, LoginType loginType)
    {
      try
      {
        // if we crash like this, we'll leave a handle open to the token

        // null cleanups
        if (domainName == null || domainName.Length <= 0)
        {
          domainName = null;
        }

        // class state
        WindowsIdentity tempWindowsIdentity = null;
        IntPtr userToken = IntPtr.Zero;
        IntPtr userTokenDuplication = IntPtr.Zero;
        // Holds the unmanaged password copy, which the finally block zeroes and frees once the
        // logon call is done.
        IntPtr passwordTokenPtr = IntPtr.Zero;

        try
        {
          if (RevertToSelf())
          {
            // convert our password
            passwordTokenPtr = Marshal.SecureStringToGlobalAllocUnicode(password);

            // Same sequence as the string overload, except the password goes in as the unmanaged
            // pointer.
            if (LogonUser2(userName, domainName, passwordTokenPtr, (int)loginType, LOGON32_PROVIDER_DEFAULT, ref userToken) != 0)
            {
              if (DuplicateToken(userToken, 2, ref userTokenDuplication) != 0)
              {
                tempWindowsIdentity = new WindowsIdentity(userTokenDuplication);
                impersonationContext = tempWindowsIdentity.Impersonate();
              }
              else
              {
                int error = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(error);
              }
            }
            else
            {
              int error = Marshal.GetLastWin32Error();
              throw new System.ComponentModel.Win32Exception(error);
            }
          }
          else
          {
            int error = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(error);
          }
        }
        finally
        {
          if (userToken != IntPtr.Zero)
          {
            CloseHandle(userToken);
          }
          if (userTokenDuplication != IntPtr.Zero)
          {
            CloseHandle(userTokenDuplication);
          }

          // de-allocate memory
          Marshal.ZeroFreeGlobalAllocUnicode(passwordTokenPtr);
        }
      }
      catch (Exception)
      {
        throw;
      }
    }

    /// <summary>
    ///   undo impersonation
    /// </summary>
    private void UndoImpersonation()
    {
      // The null check makes repeated calls harmless; the field is cleared only after Undo
      // returns, so a throwing Undo leaves it set.
      if (impersonationContext != null)
      {
        try
        {
          impersonationContext.Undo();
          impersonationContext = null;
        }
        catch (Exception)
        {
          throw;
        }
      }
    }
    #endregion
  }
}
