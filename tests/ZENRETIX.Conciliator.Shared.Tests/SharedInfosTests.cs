using System;
using System.Collections;
using System.ServiceModel;
using Xunit;

namespace ZENRETIX.Conciliator.Shared.Tests
{
    public class SharedInfosTests
    {
        [Fact]
        public void SessionItemComesBackFromItsBytes()
        {
            var item = new SessionItem(Guid.NewGuid(), "s1", "10.0.0.9", "dom\\u", "pc1", "c1", "Client one", "AB12", "Client", "h1", "Host one", "10.1.1.1", "443");
            item.AddSend(120);
            item.AddReceive(7);

            ISessionItem back = SharedInfos.Deserialize(SharedInfos.Serialize(item));

            Assert.Equal(item.SocketGuid, back.SocketGuid);
            Assert.Equal("s1", back.SessionID);
            Assert.Equal("10.0.0.9", back.ClientIP);
            Assert.Equal("dom\\u", back.ClientUser);
            Assert.Equal("pc1", back.ClientMachine);
            Assert.Equal("Client one", back.ClientName);
            Assert.Equal("AB12", back.ClientThumb);
            Assert.Equal("Host one", back.TargetName);
            Assert.Equal("443", back.TargetPort);
            Assert.Equal(item.ConnectionStart, back.ConnectionStart);
            Assert.Equal(120, back.SendBytes);
            Assert.Equal(7, back.ReceiveBytes);
        }

        /// <summary>Update files and relay buffers (bufferSize up to 2,048,000) are far above WCF's default 64 KB.</summary>
        [Fact]
        public void TheTcpBindingCarriesAWholeFile()
        {
            string address = "net.tcp://127.0.0.1:41310/WCFHostUpdater";
            var host = new ServiceHost(new Updater());
            host.AddServiceEndpoint(typeof(IWCFUpdater), SharedInfos.CreateBinding(), address);
            host.Open();
            var factory = new ChannelFactory<IWCFUpdater>(SharedInfos.CreateBinding(), address);
            try
            {
                IWCFUpdater proxy = factory.CreateChannel();
                byte[] file = proxy.GetFile(UpdateType.ConciliatorClient, "big.dll");

                Assert.Equal(3000000, file.Length);
                Assert.Equal(2999999 % 251, file[2999999]);
            }
            finally
            {
                factory.Abort();
                host.Abort();
            }
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class Updater : IWCFUpdater
        {
            public bool IsAlive { get { return true; } }
            public void StartSession(string client) { }
            public bool LogonDMZUpdater(string clientID, string clientIP, string clientMachine, string clientUser) { return true; }
            public ArrayList GetAssemblies(UpdateType updateType) { return new ArrayList(); }
            public bool HasNewFileVersion(UpdateType updateType, string assemblyName, string localVersion) { return false; }

            public byte[] GetFile(UpdateType updateType, string assemblyName)
            {
                byte[] file = new byte[3000000];
                for (int i = 0; i < file.Length; i++)
                    file[i] = (byte)(i % 251);
                return file;
            }
        }
    }
}
