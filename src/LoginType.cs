namespace Aldetix.CodeLibrary.Utils
{
    /// <summary> LoginType specifies the type of logon operation to perform.
    /// </summary>
    public enum LoginType
    {
        /// <summary> This logon type is intended for users who will be interactively using the computer, such as a user being logged on by a terminal server, remote shell, or similar process. This logon type has the additional expense of caching logon information for disconnected operations; therefore, it is inappropriate for some client/server applications, such as a mail server.</summary>
        Interactive = 2,

        /// <summary> This logon type is intended for high performance servers to authenticate plaintext passwords. The LogonUser function does not cache credentials for this logon type. </summary>
        NetworkClearText = 8,

        /// <summary> This logon type is intended for batch servers, where processes may be executing on behalf of a user without their direct intervention. This type is also for higher performance servers that process many plaintext authentication attempts at a time, such as mail or Web servers. The LogonUser function does not cache credentials for this logon type. </summary>
        Batch = 4,

        /// <summary> Indicates a service-type logon. The account provided must have the service privilege enabled.</summary>
        Service = 5,

        /// <summary> Unlock logon type.</summary>
        Unlock = 7,

        /// <summary> Preserves the name and password in the authentication package, which allows the server to make connections to other network servers while impersonating the client. A server can accept plaintext credentials from a client, call LogonUser, verify that the user can access the system across the network, and still communicate with other servers.
        /// NOTE: Windows NT:  This value is not supported. </summary>
        Network = 3,
    }
}
