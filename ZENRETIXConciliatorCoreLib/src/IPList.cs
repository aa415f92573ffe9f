using System;
using System.Collections;
using System.Net;
using System.Reflection;
using ZENRETIX.Conciliator.ClientService;

namespace ZENRETIX.Conciliator.CoreLib
{
    /// <summary>
    /// The addresses that ClientAcc.xml lets in: ranges, networks given by address and mask, and single
    /// addresses. It keeps one IPArrayList (Forward.cs) per mask; a range is split into the aligned blocks
    /// that cover it exactly. Compiled into the client assemblies beside Forward.cs.
    /// </summary>
    public class IPList
    {
        private ArrayList mLists = new ArrayList();

        /// <summary>Every address from "from" to "to", both included.</summary>
        public void AddRange(string from, string to)
        {
            try
            {
                ulong current = ToNumber(from);
                ulong end = (ulong)ToNumber(to) + 1;
                while (current < end)
                {
                    // the largest block that starts at current and stays inside the range
                    int bits = 0;
                    while (bits < 32 && (current & ((1UL << (bits + 1)) - 1)) == 0 && current + (1UL << (bits + 1)) <= end)
                        bits++;
                    Add((uint)current, (uint)(0xFFFFFFFFUL << bits));
                    current += 1UL << bits;
                }
            }
            catch (Exception e)
            {
                throw Wrap(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>The network of ip under a dotted mask, e.g. 192.168.1.0 and 255.255.255.0.</summary>
        public void Add(string ip, string mask)
        {
            try
            {
                Add(ToNumber(ip), ToNumber(mask));
            }
            catch (Exception e)
            {
                throw Wrap(MethodBase.GetCurrentMethod(), e);
            }
        }

        public void Add(string ip)
        {
            Add(ip, "255.255.255.255");
        }

        /// <summary>True when ip lies in a range, network or single address added before.</summary>
        public bool CheckNumber(string ip)
        {
            try
            {
                uint number = ToNumber(ip);
                foreach (IPArrayList list in mLists)
                    if (list.Check(number))
                        return true;
                return false;
            }
            catch (Exception e)
            {
                throw Wrap(MethodBase.GetCurrentMethod(), e);
            }
        }

        private void Add(uint ip, uint mask)
        {
            foreach (IPArrayList list in mLists)
            {
                if (list.Mask == mask)
                {
                    list.Add(ip);
                    return;
                }
            }
            IPArrayList added = new IPArrayList(mask);
            added.Add(ip);
            mLists.Add(added);
        }

        /// <summary>A dotted IPv4 address as a number, most significant byte first.</summary>
        private static uint ToNumber(string ip)
        {
            byte[] bytes = IPAddress.Parse(ip.Trim()).GetAddressBytes();
            if (bytes.Length != 4)
                throw new FormatException("Not an IPv4 address: " + ip);
            return ((uint)bytes[0] << 24) | ((uint)bytes[1] << 16) | ((uint)bytes[2] << 8) | bytes[3];
        }

        private static Exception Wrap(MethodBase method, Exception e)
        {
            string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, method.DeclaringType.Name, method.Name, e.Message);
            return new Exception(message, e);
        }
    }
}
