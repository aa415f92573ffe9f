/*
 * Runs a TCP listener on a background thread and passes each accepted client to SSLTwoSockets
 * together with the target entry. A client is admitted only if its address passes an allow list
 * read from ClientAcc.xml and a licence count kept in a shared table keyed by hardware or IP
 * address. The constructor loads the allow list, and Listen then starts the thread running Start.
 * Start rebinds after every failure and idles while the port is 1. Stop sets a flag so that errors
 * caused by shutdown are not logged, closes the socket and aborts the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Security.Authentication;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using ZENRETIX.Conciliator.CoreLib;
using ZENRETIX.Conciliator.UtilityLayer;


namespace ZENRETIX.Conciliator.ClientService
{
	/// <summary>
	/// Summary description for SSLWorking.
	/// </summary>
	public class SSLWorking
	{
	
		/// <summary>
		/// Windows IP Helper call that resolves an IPv4 address to a hardware address through ARP
		/// and returns 0 on success; GetMacFromIP is its only caller.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint="SendARP")]
		static extern int SendARP(int dest, int host, ref long mac, ref int len);


		/// <summary>
		/// Only the port of this endpoint is used; the bind address comes from the LocalMode
		/// setting instead.
		/// </summary>
		IPEndPoint		mListenTo;
		/// <summary>
		/// Null means no socket is bound; Start creates it and its finally block closes it and sets
		/// it back to null, which IsRunning relies on.
		/// </summary>
		Socket			mListener;
		Thread			mThread;
		int				mLogMode;
		/// <summary>
		/// Set by Stop so that the socket errors caused by closing the listener are not logged.
		/// </summary>
		bool			mStop;
		/// <summary>
		/// The caller's table is used directly, so its entries count against the licence limit for
		/// as long as the caller keeps it; keys are PhysicalAddress or IPAddress values.
		/// </summary>
		Hashtable		mMacList;
		XmlDocument		mAccessibilityXML;
		IPList			mIPList;
		/// <summary>
		/// Stays false unless the XML sets defaultAllow to false, so if loading fails every client
		/// address is accepted.
		/// </summary>
		bool			mCheckAccessibility;
		TargetEntry mTargetEntry;

		public SSLWorking(IPEndPoint listen, int logMode, Hashtable macList, TargetEntry targetEntry)
		{
			mLogMode	=	logMode;
			mListenTo	=	listen;
			mStop		=	false;
			mMacList	=	macList;
			mThread		=	null;
			mTargetEntry = targetEntry;

			// Loads the allow list before any thread exists, so mIPList is ready by the time
			// Accept returns its first client.
			this.FillAccessibility();
		}

		private void FillAccessibility()
		{
			try
			{
				mAccessibilityXML	=	new XmlDocument();
				
				string	path		=	Thread.GetDomain().BaseDirectory;
				path = System.IO.Path.Combine(path, "ClientAcc.xml"); // BaseDirectory has no closing / under mono-service
				// If the file is missing, the exception goes to the catch, which only logs it and
				// leaves filtering off.
				mAccessibilityXML.Load(path);

				mIPList		=	new IPList();
				XmlNode		activationNode	=	mAccessibilityXML.SelectSingleNode("Accessibility/Activation");
				if(activationNode != null)
				{
					XmlNode		defaultAllow	=	activationNode.Attributes.GetNamedItem("defaultAllow");
					bool		allow			=	Boolean.Parse(defaultAllow.Value);
					
					if(!allow)
					{
						// The flag is set before any section is read, so if a later section
						// throws, filtering stays on with only the entries added up to that point.
						mCheckAccessibility	=	true;

						// Ranges, Masks and SingleIPs are read in that order; a missing section
						// makes SelectSingleNode return null, and the resulting exception ends
						// loading, skipping later sections.
						XmlNode		rangesNode	=	mAccessibilityXML.SelectSingleNode("Accessibility/Ranges");
						XmlNodeList	ranges		=	rangesNode.SelectNodes("Range");
						System.Collections.IEnumerator	i = ranges.GetEnumerator();
						while(i.MoveNext())
						{
							XmlNode	rangeEntry	=	(XmlNode)i.Current;
							string	from		=	rangeEntry.Attributes.GetNamedItem("from").Value;
							string	to			=	rangeEntry.Attributes.GetNamedItem("to").Value;

							mIPList.AddRange(from,to);
						}

						XmlNode		masksNode	=	mAccessibilityXML.SelectSingleNode("Accessibility/Masks");
						XmlNodeList	masks		=	masksNode.SelectNodes("Mask");
						System.Collections.IEnumerator	j = masks.GetEnumerator();
						while(j.MoveNext())
						{
							XmlNode	maskEntry	=	(XmlNode)j.Current;
							string	ip			=	maskEntry.Attributes.GetNamedItem("ip").Value;
							string	mask		=	maskEntry.Attributes.GetNamedItem("mask").Value;

							mIPList.Add(ip, mask);
						}

						XmlNode		singleNode	=	mAccessibilityXML.SelectSingleNode("Accessibility/SingleIPs");
						XmlNodeList	single		=	singleNode.SelectNodes("SingleIP");
						System.Collections.IEnumerator	k = single.GetEnumerator();
						while(k.MoveNext())
						{
							XmlNode	singleEntry	=	(XmlNode)k.Current;
							string	ip			=	singleEntry.Attributes.GetNamedItem("ip").Value;

							mIPList.Add(ip);
						}
					}
				}
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}
		}

		public bool Listen()
		{
			try
			{
				// The thread runs Start, which loops for as long as the thread lives.
				mThread	=	new Thread(new ThreadStart(this.Start));
				mThread.Start();
				Thread.Sleep(0);
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}

			// This becomes true once the thread has started, before the socket is bound, so a bind
			// failure is not reflected here.
			return	mThread.IsAlive;

		}

		private void Start()
		{
			while(true)
			{
				// Port 1 means disabled: the loop sleeps five seconds and checks again, and
				// IsRunning reports true in this state.
				if(mListenTo.Port != 1)
				{
					try
					{
			
						// The finally block sets the listener to null, so each pass through the
						// outer loop builds and binds a new socket.
						if(mListener == null)
						{
							mListener	=	new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
							mListener.ReceiveBufferSize = mTargetEntry.bufferSize;
							try
							{
								// LocalMode true binds to loopback only, accepting just local
								// clients; otherwise the socket binds on all interfaces.
								bool localMode = Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["LocalMode"].ToString());
								if(!localMode)
								{
									mListener.Bind(new IPEndPoint(IPAddress.Any, mListenTo.Port));
								}
								else
								{
									mListener.Bind(new IPEndPoint(IPAddress.Loopback, mListenTo.Port));
								}
								if(mLogMode > 0)
								{
                                    Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Bound to " + mListenTo.ToString()));
								}
							}
							catch(SocketException se)
							{
								string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, se.Message + " Native: " + se.NativeErrorCode);
								// The exception is wrapped with the native error code and rethrown
								// so that the outer catch logs it and the finally block closes the
								// socket.
								throw new Exception(message, se);
							}
						}
						// The operating system reduces this backlog to its own maximum.
						mListener.Listen(int.MaxValue);
						
						if(mLogMode > 0)
						{
                            Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Waiting for connection on " + mListenTo.ToString()));
						}
						
						
						
						// Accepts clients until an exception occurs; every catch below leaves the
						// loop, so the finally block closes the socket and the outer loop rebinds.
						while(true)
						{
							try
							{
								
								Socket s = mListener.Accept();
								// Because && short-circuits, a client rejected by the address
								// check never takes up a licence slot.
								if(this.CheckAccessibility(s) && this.CheckLicenceAmount(s))
								{
									// A value of -1 means no timeout on the accepted connection.
									s.ReceiveTimeout = -1;
									s.SendTimeout = -1;
									// From this point SSLTwoSockets owns the client socket; this
									// method does not close it.
									SSLTwoSockets sslTwoSockets = new SSLTwoSockets(s, mTargetEntry);
									sslTwoSockets.Start();
								}
								else
									s.Close();
								GC.Collect();
							}
							catch(ThreadAbortException)
							{
								if(mLogMode == 2)
								{
                                    Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Aborting listening mThread."));
								}
								if(mListener != null)
								{
									mListener.Close();
								}
								break;
							}
							catch(SocketException e)
							{
                                // Closing the listener in Stop makes Accept throw here, and mStop
                                // keeps that expected error out of the log.
                                if (!mStop)
                                {
									string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
									Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                                }
								break;
							}
							catch(Exception e)
							{
								// The message text check filters out abort messages that arrive
								// wrapped in other exceptions.
								if(!mStop && e.Message.IndexOf("Thread was being aborted") == -1)
								{
									string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
									Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
								}
								break;
							}
						}
					}
					catch(Exception e)
					{
						if(!mStop && e.Message.IndexOf("Thread was being aborted") == -1)
						{
							string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
							Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
						}
					}
					finally
					{
						// Setting the listener to null makes IsRunning report false until the next
						// bind succeeds.
						if(mListener != null)
						{
							mListener.Close();
							mListener	=	null;
						}
						if(mLogMode == 2)
						{
                            Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Listening socket closed."));
							// The two second pause before rebinding happens only at log mode 2; at
							// modes 0 or 1 a failing bind is retried immediately.
							Thread.Sleep(2000);
						}
					}
				}
				else
				{
					try
					{
						Thread.Sleep(5000);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Returns false if reading the remote endpoint throws; otherwise it returns true when
		/// filtering is off, or whatever mIPList reports for the dotted address string.
		/// </summary>
		private bool CheckAccessibility(Socket s)
		{
			// Is the IP-Adress of the client in the allowed ranges.
			bool	ok				=	false;

			try
			{
				IPEndPoint	ep	=	(IPEndPoint)s.RemoteEndPoint;
				IPAddress	ip	=	ep.Address;				
				if(mCheckAccessibility)
				{
					ok		=	mIPList.CheckNumber(ip.ToString());
				}
				else
				{
					ok		=	true;
				}
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}
		
			return	ok;
		}

		/// <summary>
		/// A known client is always accepted, and a new one is added only while the table holds
		/// fewer than the Licences setting; for example, with Licences 5 and five entries, a new
		/// address is refused while a known MAC is accepted even from another IP. acceptIt starts
		/// as true, so an exception here admits the client.
		/// </summary>
		private bool CheckLicenceAmount(Socket s)
		{
			int licences;
			bool acceptIt = true;
			try
			{
				licences = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["Licences"].ToString());
				IPEndPoint	ep	=	(IPEndPoint)s.RemoteEndPoint;
				IPAddress	ip	=	ep.Address;				
				PhysicalAddress mac = GetMacFromIP(ip);
				bool ContainsKey = false;

				// If ARP gives no hardware address, the IP is used as the key; both types compare
				// by value, so later lookups find earlier entries.
				if(mac == null)
				{
					ContainsKey = mMacList.ContainsKey(ip);
				}
				else
				{
					ContainsKey = mMacList.ContainsKey(mac);
				}

				if(!ContainsKey)
				{
					if(mMacList.Count < licences)
					{
						if(mac != null)
						{
							mMacList.Add(mac, ip);
						}
						else
						{
							mMacList.Add(ip, ip);
						}
						acceptIt = true;
					}
					else
					{
						acceptIt = false;
					}
				}
				else
				{
					acceptIt = true;
				}
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}
			return acceptIt;
		}

		/// <summary>
		/// Returns null when SendARP reports failure or the call throws, and the caller then falls
		/// back to keying by IP.
		/// </summary>
		PhysicalAddress GetMacFromIP( IPAddress ip )
		{
			//this function returns the remote mac address using the IP address
			PhysicalAddress macaddress = null;

			try
			{
				long macinfo = 0;
				// Size in bytes of the buffer the call may fill; the long holds eight bytes, so
				// six fit.
				int len = 6;

				int remoteip = IpToInt(ip);
				int res = SendARP(remoteip, 0, ref macinfo, ref len);

				if (res != 0)
				{
					return null;
				}

				// BitConverter uses machine byte order, so on a little-endian host the six bytes
				// written by the call come first, and the resize keeps just those.
				byte[] macbytes = BitConverter.GetBytes(macinfo);
				// This is just the bare 6 bytes with no garbage at the back  
				System.Array.Resize(ref macbytes, 6);
					
				//return macaddress
				macaddress = new PhysicalAddress(macbytes);
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}

			return macaddress;
		}

		private static int IpToInt( IPAddress IP )
		{
			//this function converts the ip address to our format
			int convertedip = 0;
			try
			{
				byte[] address = IP.GetAddressBytes();
				convertedip = BitConverter.ToInt32(address,0);
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}
			return convertedip;
		}

		public bool IsRunning()
		{
			bool act = false;
			// True when the listener is disabled on port 1 or a socket is currently bound.
			if(this.mListenTo.Port == 1 || mListener != null)
			{
				act = true;
			}
			return act;
		}

		/// <summary>
		/// The flag is set first so that errors raised by closing the socket are not logged.
		/// Closing the socket unblocks Accept, and Interrupt wakes the thread from its five or two
		/// second sleeps before it is aborted.
		/// </summary>
		public void Stop()
		{
			try
			{
				mStop = true;
				
				if(mListener != null)
				{
					mListener.Close();
				}
				if(mThread != null && mThread.IsAlive)
				{
					if(mThread.ThreadState == ThreadState.WaitSleepJoin)
					{
						mThread.Interrupt();
					}
					mThread.Abort();
				}
			}
			catch(Exception e)
			{
				string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message);
				Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}
		}
	}
}
