/*
 * Accepts forwarding work for one target, pairing a fixed forward endpoint with its TargetEntry.
 * Each Accept creates a fresh IPv4 TCP socket with no send or receive timeout. It wraps the socket
 * in a TwoSockets together with the endpoint and entry, keeps that as the current one and hands it
 * the WCFForwarder. WCFForwarder must therefore be assigned before Accept. Errors are logged
 * rather than thrown, and IsRunning reports whether an Accept has produced a TwoSockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using ZENRETIX.Conciliator.UtilityLayer;


namespace ZENRETIX.Conciliator.HostService 
{
	public class Working
	{
    #region private variables

    /// <summary>
    /// Assigned by the owner. Each Accept passes the value current at that moment to the new
    /// TwoSockets.
    /// </summary>
    private WCFForwarder mWCFForwarder;

		/// mTwoSockets is the currently active TwoSockets, the one that forwards
		///
    private TwoSockets mTwoSockets;
    /// <summary>
    /// Fixed at construction and given unchanged to every TwoSockets this worker creates.
    /// </summary>
    private IPEndPoint mForwardTo;
    private TargetEntry mTargetEntry;

    #endregion

    public TwoSockets TwoSockets
    {
      get { return mTwoSockets; }
    }

    public WCFForwarder WCFForwarder
    {
      get { return mWCFForwarder; }
      set { mWCFForwarder = value; }
    }

    // constructor
    public Working(IPEndPoint forward, TargetEntry targetEntry)
    {
      mForwardTo = forward;
      mTargetEntry = targetEntry;
    }//Working

    /// <summary>
    /// Listener for the TCP client, creates new TwoSockets and initiates forwarding
    /// </summary>
    public void Accept()
    {
      Socket socket;
      TwoSockets ts;
      string mess;
      try
      {
        // A new socket is made on every call. This method neither binds nor connects it; it only
        // hands it to TwoSockets.
        socket= new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        //no timeout for synchronous calls
        socket.ReceiveTimeout=-1;
        socket.SendTimeout=-1;

        ts = new TwoSockets(socket, mForwardTo, mTargetEntry);
        // Replaces any earlier TwoSockets, so this worker keeps a reference only to the latest
        // one.
        mTwoSockets=ts;
        ts.WCFForwarder = this.WCFForwarder;

        // Forces a full blocking garbage collection on every Accept.
        GC.Collect();

        mess = "Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, "Accept " + ts.Guid.ToString());
        Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }//try
      catch (ThreadAbortException)
      {
        // A ThreadAbortException is raised again automatically at the end of this catch, so the
        // thread still ends after logging.
        mess = "Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, "Aborting listening thread.");
        Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }//catch
      catch(SocketException se)
      {
        mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, se.Message);
        Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }//catch
      catch(Exception e)
      {
        mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }//catch

    }//Accept

		/// <summary>
		/// Return the status of the worker
		/// </summary>
		/// <returns><b>true</b> if the worker is working, <b>false</b> otherwise</returns>
    public bool IsRunning()
    {
      // True once any Accept has stored a TwoSockets. Nothing in this class sets it back to null.
      return mTwoSockets != null;
    }

		/// <summary>
		/// Stop and perform cleanup
		/// </summary>
		public void Stop()
		{

		}
		
	}//Working
}//ZENRETIX.Conciliator.HostService
