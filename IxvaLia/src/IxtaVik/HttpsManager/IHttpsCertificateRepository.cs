/*
 * Contract to list, add and remove certificate bindings keyed by IP endpoint.
 */
using System.Net;

namespace IxtaVik.HttpsManager
{
    internal interface IHttpsCertificateRepository
    {
        CertificateBinding[] Query(IPEndPoint ipPort = null);
        bool Bind(CertificateBinding binding);
        void Delete(IPEndPoint endPoint);
    }
}
