/*
 * Lets a using block hold a Mutex: the constructor waits for ownership and Dispose releases it.
 * FaxUtils.DumpCore uses it this way around its named-mutex file append.
 */
using System;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Holds the given mutex from construction until Dispose.
    /// </summary>
    public class MutexCS : IDisposable
    {
        private Mutex _mtx;

        public MutexCS(Mutex mtx)
        {
            if (mtx != null)
            {
                _mtx = mtx;
                try
                {
                    // An exception from WaitOne is discarded, so the constructor returns whether
                    // or not ownership was gained. Dispose discards a failed release in the same
                    // way.
                    _mtx.WaitOne();
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            if (_mtx != null)
            {
                try
                {
                    _mtx.ReleaseMutex();
                }
                catch
                {
                }
            }
        }

        private static void ShowSecurity(MutexSecurity security)
        {
            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Current access rules:");

            foreach (MutexAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "        User: {0}", rule.IdentityReference);
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "        Type: {0}", rule.AccessControlType);
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "      Rights: {0}", rule.MutexRights);
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "");
            }
        }
    }
}
