/*
 * Process-wide Hashtable of certificates, created lazily on first read; assigning null makes the
 * next read create a fresh empty table.
 */
using System.Collections;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.ClientService
{
    public static class SharedClientInfos
    {
        private static Hashtable mCertificates;
        public static Hashtable Certificates
        {
            get
            {
                if (mCertificates == null)
                {
                    mCertificates = new Hashtable();
                }

                return mCertificates;
            }
            set { mCertificates = value; }
        }
    }
}
