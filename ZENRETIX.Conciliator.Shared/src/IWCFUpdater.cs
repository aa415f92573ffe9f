using System.Collections;
using System.ServiceModel;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>The update server: lists the files of a program's folder and hands out newer ones.</summary>
    [ServiceContract]
    public interface IWCFUpdater
    {
        bool IsAlive { [OperationContract] get; }

        [OperationContract]
        void StartSession(string client);

        [OperationContract]
        bool LogonDMZUpdater(string clientID, string clientIP, string clientMachine, string clientUser);

        /// <summary>File names (string) of the program's folder.</summary>
        [OperationContract]
        ArrayList GetAssemblies(UpdateType updateType);

        /// <summary>localVersion: the assembly version of a .dll/.exe, else the file's LastWriteTime.</summary>
        [OperationContract]
        bool HasNewFileVersion(UpdateType updateType, string assemblyName, string localVersion);

        [OperationContract]
        byte[] GetFile(UpdateType updateType, string assemblyName);
    }
}
