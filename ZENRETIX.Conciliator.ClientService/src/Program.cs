/*
 * Main hands a single ForwarderClientService to ServiceBase.Run, which blocks for as long as the
 * service runs. SharedClientInfos holds one static Hashtable, exposed as Certificates, that is
 * shared by the whole process.
 */
using System.Collections;
using System.ServiceProcess;

namespace ZENRETIX.Conciliator.ClientService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ForwarderClientService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }

    public static class SharedClientInfos
    {
        #region Declarations

        private static Hashtable mCertificates;

        #endregion

        #region Public Properties

        /// <summary>
        /// Created on first read; assigning null makes the next read create a new empty table.
        /// </summary>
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
            set
            {
                mCertificates = value;
            }
        }

        #endregion
    }
}
