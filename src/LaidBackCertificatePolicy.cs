using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>
    /// Defines a 'laid back' certificate validation policy that accepts a certificate when the platform reports no problem with it.
    /// NOTE: Not for actual use!
    /// </summary>
    public class LaidBackCertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint sp,
         X509Certificate cert, WebRequest request, int problem)
        {
            // Accepts exactly when the reported problem code is zero; any non-zero code rejects
            // the certificate.
            return problem == 0;
        }

        /// <summary>
        /// Using ex.ToString() you might see this detailed message ;
        /// "System.Security.SecurityException: Request for the permission of type 
        /// 'System.Security.Permissions.UIPermission, mscorlib, Version=2.0.0.0, 
        /// Culture=neutral, PublicKeyToken=b77a5c561934e089' failed."
        /// </summary>
        public static string TrySetLaidBackCertificatePolicy()
        {
            // Setting the global policy can throw under restricted permissions; the error text is
            // returned instead of thrown.
            try
            {
                ServicePointManager.CertificatePolicy = new LaidBackCertificatePolicy();
            }
            catch (Exception e) { return e.ToString(); }
            // An empty string means the policy was installed.
            return "";
        }
    }
}
