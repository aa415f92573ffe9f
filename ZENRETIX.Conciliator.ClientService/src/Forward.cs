/*
 * Runs one forwarding listener for a single target entry and keeps a sorted list of masked IPv4
 * numbers for membership checks. Forward reads the log level from configuration when it is
 * constructed. Start builds the source endpoint from the entry and hands it, with the MAC table
 * and WCF client, to a Working instance. If that instance is not running after three seconds it is
 * discarded and retried once 30 seconds later. Stop tears down the listener and the WCF host.
 * IPArrayList masks each number on Add and sorts lazily, only when Check first needs it.
 */
using ZENRETIX.Conciliator.NetLib;
using ZENRETIX.Conciliator.UtilityLayer;
using System;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.ServiceModel;
using System.Configuration;

namespace ZENRETIX.Conciliator.ClientService
{
  public class Forward
  {
    /// <summary>
    /// Supplies the source IP and port, plus the SSL setting that is passed separately to Working.
    /// </summary>
    private TargetEntry mTargetEntry;
    private WCFClient mWCFClient;
    /// <summary>
    /// Null whenever no listener is active. It is cleared on a failed start and on Stop, so
    /// IsRunning and Start both use null to mean "not running".
    /// </summary>
    private Working mWorking;
    /// <summary>
    /// Only set by Start, so StartListener must not run before Start has parsed the endpoint.
    /// </summary>
    private IPEndPoint mSrc;
    /// <summary>
    /// Level 2 turns on the informational log lines. Errors are logged at any level.
    /// </summary>
    private int mLogMode;
    private Hashtable mMacList;

    public Forward(TargetEntry targetEntry, Hashtable macList, WCFClient wcfClient)
    {
      try
      {
        // A missing or non-numeric LogMode setting makes construction fail with the wrapped
        // exception below.
        mLogMode = Int32.Parse(ConfigurationManager.AppSettings["LogMode"].ToString());

        mTargetEntry = targetEntry;
        mMacList = macList;
        mWCFClient = wcfClient;
      }
      catch (Exception e)
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(message, e);
      }

    }

    #region Listen
    /// <summary>
    /// Never throws. Any failure is logged and leaves mWorking null, which Start reads as the
    /// signal to retry.
    /// </summary>
    private void StartListener()
    {
      string message;
      try
      {
        mWorking = new Working(mSrc, mLogMode, mMacList, mTargetEntry.TargetSSL, mTargetEntry);
        mWorking.WCFClient = mWCFClient;
        if (mWorking != null)
        {
          // A false result is only logged. The running check below still decides whether the
          // instance is kept.
          if (!mWorking.Listen())
          {
            message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "listener not listening");
            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
          }
        }
        // Blocks the caller for three seconds so the listener has time to come up before its state
        // is checked.
        System.Threading.Thread.Sleep(3000);
        if (mWorking != null)
        {
          if (!mWorking.IsRunning())
          {
            message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "listener not running");
            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            // Dropping the instance here is what makes Start take its single retry path.
            this.mWorking = null;
          }
        }
      }
      catch (Exception e)
      {
        message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
        this.mWorking = null;
      }
    }
    #endregion

    #region IsRunning
    /// <summary>
    /// Returns false if Start was never called, if both start attempts failed, or after Stop.
    /// Exceptions from Working are logged and also yield false.
    /// </summary>
    public bool IsRunning()
    {
      bool state = false;
      try
      {
        if ((mWorking != null) && (mWorking.IsRunning()))
        {
          state = true;
        }
      }
      catch (Exception e)
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
      }
      return state;
    }
    #endregion

    #region Start
    /// <summary>
    /// Blocks for at least 3 seconds. On failure it blocks about 36 seconds: 3, then 30, then 3. It
    /// retries only once, so if the second attempt also fails, mWorking stays null and nothing
    /// restarts it from here.
    /// </summary>
    public void Start()
    {
      string message;
      try
      {
        // A malformed SourceIP raises FormatException here, before any listener is created. It is
        // logged by the first catch below.
        mSrc = new IPEndPoint(IPAddress.Parse(mTargetEntry.SourceIP), mTargetEntry.SourcePort);
        if (mLogMode == 2)
        {
          message = string.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "source address " + mSrc.ToString());
          Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
        }
        StartListener();
        if (this.mWorking == null)
        {
          if (mLogMode == 2)
          {
            message = string.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "restarting in 30 sec.");
            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
          }
          System.Threading.Thread.Sleep(new TimeSpan(0, 0, 30));
          StartListener();
        }
      }
      catch (System.FormatException fe)
      {
        message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, fe.Message);
        Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
      }
      catch (Exception e)
      {
        message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
      }
    }
    #endregion

    #region Stop
    /// <summary>
    /// Also shuts down the shared WCF host, even when no listener was active. Any failure is
    /// swallowed after logging a generic message.
    /// </summary>
    public void Stop()
    {
      try
      {
        string message;
        if (mWorking != null)
        {
          mWorking.Stop();
          mWorking = null;
          if (mLogMode == 2)
          {
            message = string.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "listener stopped");
            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
          }
        }
        else
        {
          if (mLogMode == 2)
          {
            message = string.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "listener already stopped?");
            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
          }
        }
        this.mWCFClient.StopHost();
      }
      catch
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "error stopping service");
        Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
      }
    }
    #endregion
  }

  /// <summary>
  /// Every stored value is already ANDed with the mask. Equality in Check therefore means "same
  /// network under this mask".
  /// </summary>
  class IPArrayList
  {
    uint mIPmask;
    System.Collections.ArrayList mIPNumList = new System.Collections.ArrayList();
    /// <summary>
    /// Add sets this to false, so each Add after a Check forces a fresh sort on the next Check.
    /// </summary>
    bool mIsSorted = false;

    public IPArrayList(uint mask)
    {
      mIPmask = mask;
    }

    public uint Mask
    {
      get
      {
        return mIPmask;
      }
    }

    public void Add(uint IPNum)
    {
      try
      {
        mIsSorted = false;
        mIPNumList.Add(IPNum & mIPmask);
      }
      catch (Exception e)
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(message, e);
      }
    }

    public bool Check(uint IPNum)
    {
      bool found = false;
      try
      {
        if (mIPNumList.Count > 0)
        {
          if (!mIsSorted)
          {
            // BinarySearch below requires the list to be sorted. Without this step, lookups after
            // unsorted Adds could miss entries.
            mIPNumList.Sort();
            mIsSorted = true;
          }
          IPNum = IPNum & mIPmask;
          if (mIPNumList.BinarySearch(IPNum) >= 0)
            found = true;
        }
      }
      catch (Exception e)
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(message, e);
      }
      return found;
    }

    public void Clear()
    {
      try
      {
        mIPNumList.Clear();
        mIsSorted = false;
      }
      catch (Exception e)
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(message, e);
      }
    }

    public override string ToString()
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      try
      {
        // Prints the masked values in their current order, which is sorted only if Check has run
        // since the last Add. An empty list gives an empty string.
        foreach (uint IPNum in mIPNumList)
        {
          if (sb.Length > 0) sb.Append("\r\n");
          // Each byte is isolated and shifted down, most significant first. For example,
          // 0xC0A80100 prints as 192.168.1.0.
          sb.Append((IPNum & 0xff000000) >> 24).Append('.');
          sb.Append((IPNum & 0xff0000) >> 16).Append('.');
          sb.Append((IPNum & 0xff00) >> 8).Append('.');
          sb.Append((IPNum & 0xff));
        }
      }
      catch (Exception e)
      {
        string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(message, e);
      }
      return sb.ToString();
    }
  }
}
