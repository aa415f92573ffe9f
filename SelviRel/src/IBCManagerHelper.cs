/*
 * Extension helpers that let a manager parse a file into its ISO 20022 document manager and test
 * document manager types.
 */
using System;
using OBBENIX_ISO20022;

namespace SelviRel
{
    public static class IBCManagerHelper
    {
        /// <summary>
        /// Get document manager for file
        /// </summary>
        /// <param name="m"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static DocumentManager GetManager(this IBCManager m, string file)
        {
            var manager = XmlDocumentManager.CreateXmlDocumentManager(file);
            // Unrecognised content raises ArgumentException instead of returning null.
            if (manager == null)
                throw new ArgumentException("Unsupported file format");
            return manager;
        }
        public static bool IsOfDocumentType<T>(this IBCManager m, DocumentManager manager)
        {
            return m.IsOfDocumentType<T>(manager.GetType());
        }
        /// <summary>
        /// Matches the exact type or any subclass, so a manager derived from T counts as T.
        /// </summary>
        public static bool IsOfDocumentType<T>(this IBCManager m, Type managerType)
        {
            return managerType.Equals(typeof(T)) || managerType.IsSubclassOf(typeof(T));
        }
    }
}
